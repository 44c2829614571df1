// Stand-in for the MES host that loads this engine (not to be had here): only the members the engine calls.
// Settings come from the plain key=value file src/settings.ini, copied beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace com.rallarex.working
{
    public interface Engine
    {
        int Start(String[] args);
    }

    public interface IMesEventService
    {
        int onMesEvent(string eventName, string eventKey, string eventObj);
    }

    public static class MesContext
    {
        public static readonly Dictionary<string, string> Settings = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "settings.ini"))
            .Where(line => line.Contains('=')).ToDictionary(line => line.Split('=')[0].Trim(), line => line.Substring(line.IndexOf('=') + 1).Trim());

        public static string Get_ConfigValue(string key)
        {
            return Settings.TryGetValue(key, out string value) ? value : "";
        }
    }

    public static class MesEngine
    {
        public static readonly List<IMesEventService> Services = new List<IMesEventService>();

        public static void addMesEventService(IMesEventService service)
        {
            Services.Add(service);
        }

        public static string Get_szUserAgent()
        {
            return "MesHost";
        }
    }
}
