/*
 * Keeps one shared driver instance, set once through AddDriver, and serves its room and source
 * limits to callers; GetMaxRooms and GetMaxSources read DriverModule directly, so they need a
 * prior successful AddDriver.
 */
using Crestron.SimplSharp;


namespace IxleTor 
{ 
    public static class DriverHub
    {
        public static PeldevioDriver DriverModule;

        public static void AddDriver (PeldevioDriver driver)
        {
            if (DriverModule == null)
            {
                DriverModule = driver;
                DriverModule.Registered = true;
            }
            else
            {
                // A second registration keeps the first driver, marks the rejected one
                // unregistered, then throws.
                CrestronConsole.PrintLine("[PeldevioDriver] ERROR: Driver module already registered in system");
                driver.Registered = false;
                throw new DriverAlreadyRegisteredException ();
            }
        }

        public static int GetMaxRooms()
        {
            return DriverModule.MaxRooms;
        }

        public static int GetMaxSources()
        {
            return DriverModule.MaxSources;
        }
    }

}
