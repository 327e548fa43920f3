/*
 * Pairs a container id with a display name.
 */
namespace IxleTor.Modules
{
    public class AirableContainer
    { 
        public string ContainerId = "";
        public string Name = "";
    }
}
