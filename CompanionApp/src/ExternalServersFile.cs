/*
 * The saved servers, kept as a JSON array of { ServerName, Hostname, Port } in
 * CompanionApp.Appdata/externalservers.json. A missing file reads as an empty list.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CompanionApp
{
    public class ExternalServersFile
    {
        public class ExternalServer
        {
            public string ServerName { get; set; }
            public string Hostname { get; set; }
            public int Port { get; set; }
        }

        private static string FilePath { get { return CompanionApp.Appdata + "/externalservers.json"; } }

        public static List<ExternalServer> Load()
        {
            if (!File.Exists(FilePath))
            {
                return new List<ExternalServer>();
            }
            return JsonConvert.DeserializeObject<List<ExternalServer>>(File.ReadAllText(FilePath)) ?? new List<ExternalServer>();
        }

        public static void Save(IEnumerable<ExternalServer> servers)
        {
            Directory.CreateDirectory(CompanionApp.Appdata);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(servers, Formatting.Indented));
        }
    }
}
