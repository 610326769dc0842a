/*
 * Scans a JSON stream line by line for keys starting with sd_src and returns one MP4 entry for
 * each non-empty value, named from the value's file name. Any exception ends the scan and returns
 * the entries found so far.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace XDM.Net.Interceptor {
    class FBVideoExtractor : IVideoExtractor {
        public List<VID_INFO> GetVideoList(Stream s) {
            List<VID_INFO> lst = new List<VID_INFO>();
            try {
                JSONReader r = new JSONReader(s);
                while (true) {
                    String line = r.ReadLine();
                    if (line == null) {
                        break;
                    }
                    // The line is split at the first colon, so a value containing colons, such as
                    // a URL, stays whole. Requiring i > 0 skips lines with no key before the
                    // colon.
                    int i = line.IndexOf(':');
                    if (i > 0) {
                        // Quotes and spaces are trimmed from both ends of the key and the value
                        // only, not from inside them.
                        String key = line.Substring(0, i).Trim(new char[] { '"', ' ' });
                        String val = line.Substring(i + 1).Trim(new char[] { '"', ' ' });
                        if (key.StartsWith("sd_src")) {
                            if (!String.IsNullOrEmpty(val)) {
                                VID_INFO vi = new VID_INFO();
                                vi.url = val;
                                vi.type = "video/mp4";
                                vi.name = XDM.Utils.XDMUtils.GetFileName(val);
                                lst.Add(vi);
                            }
                            Console.WriteLine(val);
                        }
                    }
                }
            } catch {

            }
            return lst;
        }
    }
}
