/*
 * Reads the value a script writes to progress.json as a progress field and clamps it to 0–100, so
 * 130 reports 100 and −5 reports 0. Any read or parse failure yields null.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace FendaVia.Influx.ScriptingEngine
{
    internal static class ScriptingModelProgressReader
    {
        private class Progress
        {
            public double progress;
        }

        public static double? ReadProgress(string fileName)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<Progress>(File.ReadAllText(fileName));

                if (result.progress < 0)
                {
                    return 0;
                }

                if (result.progress > 100)
                {
                    return 100;
                }

                return result.progress;
            }
            catch
            {
                return null;
            }
        }
    }
}
