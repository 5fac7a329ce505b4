// Stand-in for the host's text resources (MTBResource): the user texts of the resource keys,
// read from the embedded table MTBResources.txt (lines "key=text").
using System;
using System.Collections.Generic;
using System.IO;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBResource
    {
        private static readonly MTBResource s_Instance = new MTBResource();

        private readonly Dictionary<string, string> m_Texts = new Dictionary<string, string>();

        private MTBResource()
        {
            using (Stream stream = typeof(MTBResource).Assembly.GetManifestResourceStream("MTBResources.txt"))
            {
                if (stream == null)
                {
                    return;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int separator = line.IndexOf('=');
                        if (line.StartsWith("#") || separator <= 0)
                        {
                            continue;
                        }
                        m_Texts[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
            }
        }

        public static MTBResource Instance
        {
            get { return s_Instance; }
        }

        /// <summary>
        /// The text of the key; the key itself when the table has no such key.
        /// </summary>
        public string GetResString(string key)
        {
            string text;
            return m_Texts.TryGetValue(key, out text) ? text : key;
        }
    }
}
