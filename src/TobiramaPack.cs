using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace TobiramaSenju
{
    /// <summary>
    /// Reads the model files (ModelData JSON) from Visual.Assets. Each file is read once and the
    /// same graph is handed to every later caller; a missing file throws.
    /// </summary>
    public static class TobiramaPack
    {
        static readonly Dictionary<string, ModelData> models = new Dictionary<string, ModelData>();

        public static ModelData Model(string name)
        {
            if (models.TryGetValue(name, out var model)) return model;
            using (var s = File.OpenRead(Path.Combine(Visual.Assets, name)))
                model = (ModelData)new DataContractJsonSerializer(typeof(ModelData)).ReadObject(s);
            models[name] = model;
            return model;
        }
    }
}
