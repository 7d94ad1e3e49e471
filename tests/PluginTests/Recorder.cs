using System.Collections.Generic;
using System.Linq;

namespace PluginTests
{
    /// <summary>Subscribes to the integration plug-in's events, as the host does, and keeps what it hears.</summary>
    class Recorder
    {
        public readonly SBPIIntegrationPlugin.SBPIIntegrationPlugin Plugin = new SBPIIntegrationPlugin.SBPIIntegrationPlugin();
        public readonly List<(int index, string id, string value)> Properties = new List<(int, string, string)>();
        public readonly List<(int index, byte[] data, uint size)> Binaries = new List<(int, byte[], uint)>();
        public readonly List<string> Errors = new List<string>();

        public Recorder()
        {
            Plugin.AddProperty += (index, id, value) => Properties.Add((index, id, value));
            Plugin.AddBinaryProperty += (index, data, size) => Binaries.Add((index, data, size));
            Plugin.SetError += Errors.Add;
        }

        /// <summary>The properties of one row, by id.</summary>
        public Dictionary<string, string> Row(int index) =>
            Properties.Where(p => p.index == index).ToDictionary(p => p.id, p => p.value);

        /// <summary>The values of one property id, in the order they came.</summary>
        public List<string> Values(string id) =>
            Properties.Where(p => p.id == id).Select(p => p.value).ToList();
    }
}
