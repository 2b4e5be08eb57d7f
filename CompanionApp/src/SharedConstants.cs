/*
 * Process-wide settings. Production and UseAdal keep the sign-in and the role check in force;
 * ServiceUrl is the base address of the classroom service; the LAN discovery target is where the
 * server finder sends its discovery pings.
 */
namespace CompanionApp
{
    public static class SharedConstants
    {
        public static bool Production { get; set; } = true;
        public static bool UseAdal { get; set; } = true;
        public static string ServiceUrl { get; set; } = "https://classroom-services.example";
        public static string DiscoveryAddress { get; set; } = "255.255.255.255";
        public static int DiscoveryPort { get; set; } = 19132;
    }
}
