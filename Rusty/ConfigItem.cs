/*
 * Pairs a display name with an id; ToString returns the name, which a bound list shows.
 */
namespace Rusty
{
    public class ConfigItem
    {
        public string Name { get; set; }
        public string UniqueId { get; set; }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
