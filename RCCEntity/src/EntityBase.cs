/*
 * Base class that gives each entity a Name equal to its runtime type's full name.
 */
namespace RCCEntity
{
    public class EntityBase
    {
        public string Name
        {
            get
            {
                // For a HeldEvent instance this returns "RCCEntity.HeldEvent".
                return GetType().ToString();
            }
        }
    }
}
