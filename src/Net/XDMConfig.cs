/*
 * Holds the download manager's settings as fields with defaults and persists them in one binary
 * file. Load and Save read and write the same fields in the same fixed order with BinaryReader and
 * BinaryWriter. The file holds no field names, so a change to the order or types in one method
 * must be mirrored in the other. An optional string is stored as a bool flag, followed by the
 * string only when the flag is true. Both methods log and swallow exceptions, and static fields
 * other than the XDM_ID header are not persisted.
 */
using System;
using System.IO;
using XDM.Utils;

namespace XDM.Net {
    public class XDMConfig {

        /// <summary>
        /// Save writes this first and Load compares it. A file whose first string differs is
        /// rejected, and none of its settings are loaded.
        /// </summary>
        public static String XDM_ID = "XDM_7.0_DOT_NET";
        public static String XDM_ID_OLD = "XDM_5.0_DOT_NET";
        public bool RunOnStartup = true;
        public static bool UseDefaultCredentials = true;
        public static bool EnableProxyChain = true;
        public bool msedge;

        public static bool debugMode = false;
        public bool showIntNotification;
        public bool showVideoNotification = true;
        public int minVidNotifySz;
        /// <summary>
        /// Holds one of the PROMPT, AUTO_RENAME, RESUME_OR_OPEN or OVERWRITE codes, 10 by default.
        /// Load stores whatever integer the file holds without checking it.
        /// </summary>
        public int dupAction = PROMPT;
        public bool allowBrowserIfCancelled;
        public int sort_order;
        public bool asc;
        public bool clearHidden = true;
        public string privatePassword;
        public bool monitorClipboard;
        public bool showHidden;
        public long maxBPS;

        public string httpsUser;
        public string httpsPass;


        /// <summary>
        /// Both Load and Save use this path, and Save replaces the whole file each time.
        /// </summary>
        private String file;
        //Progress Dialog Settings...
        public bool ShowBox;


        //core Settings
        public String Dest_dir;
        public String Temp_dir;
        public bool Shutdown;
        public bool Hungup;

        ////Virus Scanning Controls
        public String ScanPath;
        public String ScanArg;

        //File Types to monitor
        public String[] FileTypes;

        //Connection Settings

        public static int PROMPT = 10, AUTO_RENAME = 20, RESUME_OR_OPEN = 30, OVERWRITE = 40;
        /// <summary>
        /// HelperConnection sizes its read buffer from this. It is not saved, so each new config
        /// starts at 8192.
        /// </summary>
        public int TcpBufferSize = 8192;
        public int maxConn = 8;
        public int timeOut = 1000 * 60 * 1;
        public bool Compress = true;
        public IDownloadManager mgr;

        /// <summary>
        /// The constructor and Load assign this array to FileTypes by reference. Until FileTypes is
        /// replaced, changing one of its elements in place also changes DefFileTypes.
        /// </summary>
        public String[] DefFileTypes = new String[]{
                    "3GP", "7Z","AAC","ACE","AIF","ARJ","ASF",
                    "AVI","BZ2", "EXE","GZ","GZIP","ISO",
                    "LZH", "M4A","M4V","MOV","MP3","MPA","MPE",
                    "MPEG","MPG",
                    "MSI", "MSU","MKV","PDF","PLJ",
                    "PPS","PPT","QT","RA","RAR","RM",
                    "SEA", "SIT","SITX", "TAR","WAV","WMA",
                    "WMV", "Z", "ZIP","JAR","DEB","RPM","DOCX","XZ"
                };



        //Use Firefox Extension for intercept...
        public bool FireFoxInt = true;
        //Use Chrome Extension...
        public bool BrowserInt;
        //Start Scheduling...
        public bool EnableScheduler = false;
        //Scheduled Timings...
        public DateTime StartSchedule = DateTime.Now;
        public DateTime Stopschedule = DateTime.Now;
        //Firefox Cert Installed
        public bool isFFCertInstalled;

        public bool decryptSSL = true;

        public XDMConfig(String file) {
            this.file = file;
            this.FileTypes = DefFileTypes;
        }

        /// <summary>
        /// Resetting FileTypes first makes it the default list whenever the file is missing,
        /// rejected, or fails before the file-type section.
        /// </summary>
        public void Load() {
            this.FileTypes = DefFileTypes;
            BinaryReader f = null;
            try {

                // FileMode.Open throws when the file does not exist. The catch then logs, and
                // every field keeps its current value.
                f = new BinaryReader(new FileStream(file, FileMode.Open));

                // The header is checked before any field is read, so a rejected file changes
                // nothing beyond the FileTypes reset above.
                if (!f.ReadString().Equals(XDM_ID)) {
                    throw new IOException("XDM_ID_INVALID");
                }
                this.Dest_dir = f.ReadString();
                this.Temp_dir = f.ReadString();


                // The count is an Int16, matching Save's short cast. For example, a true flag
                // followed by 3 means three strings come next.
                if (f.ReadBoolean()) {
                    int count = f.ReadInt16();
                    this.FileTypes = new String[count];
                    for (int i = 0; i < count; i++) {
                        this.FileTypes[i] = f.ReadString();
                    }
                } else {
                    this.FileTypes = DefFileTypes;
                }

                // ShowProgress and ShowComplete are declared at the end of the class but sit here
                // in the sequence, as they do in Save.
                this.ShowProgress = f.ReadBoolean();
                this.ShowComplete = f.ReadBoolean();
                this.ShowBox = f.ReadBoolean();
                this.maxConn = f.ReadInt32();
                this.timeOut = f.ReadInt32();
                this.Shutdown = f.ReadBoolean();
                this.Hungup = f.ReadBoolean();

                if (f.ReadBoolean()) {
                    this.ScanPath = f.ReadString();
                }

                if (f.ReadBoolean()) {
                    this.ScanArg = f.ReadString();
                }

                useSystemProxy = f.ReadBoolean();

                FireFoxInt = f.ReadBoolean();
                BrowserInt = f.ReadBoolean();
                EnableScheduler = f.ReadBoolean();

                // Each DateTime is stored as the Int64 from ToBinary, and FromBinary restores both
                // its value and its Kind.
                long startBinary = f.ReadInt64();
                long stopBinary = f.ReadInt64();

                StartSchedule = DateTime.FromBinary(startBinary);
                Stopschedule = DateTime.FromBinary(stopBinary);

                this.RunOnStartup = f.ReadBoolean();

                showIntNotification = f.ReadBoolean();
                showVideoNotification = f.ReadBoolean();

                minVidNotifySz = f.ReadInt32();
                dupAction = f.ReadInt32();

                monitorClipboard = f.ReadBoolean();
                allowBrowserIfCancelled = f.ReadBoolean();

                sort_order = f.ReadInt32();
                asc = f.ReadBoolean();

                this.showHidden = f.ReadBoolean();

                // When the flag is false, privatePassword keeps its previous value, which is null
                // in a new instance.
                if (f.ReadBoolean()) {
                    this.privatePassword = f.ReadString();
                }

                maxBPS = f.ReadInt64();
                clearHidden = f.ReadBoolean();

                enableie = f.ReadBoolean();
                chromeActive = f.ReadBoolean();
                ffActive = f.ReadBoolean();
                operaActive = f.ReadBoolean();

                f.Close();
            } catch (Exception ex) {
                XDM.Utils.Logger.Log(ex);
                // f is null when the FileStream constructor threw, so this Close throws and is
                // swallowed.
                try {
                    f.Close();
                } catch (Exception) { }
            }
        }

        public void Save() {
            BinaryWriter f = null;
            try {
                // FileMode.Create creates the file or truncates an existing one, so an exception
                // partway through leaves only the fields written before it.
                f = new BinaryWriter(new FileStream(file, FileMode.Create));
                f.Write(XDM_ID);
                f.Write(this.Dest_dir);
                f.Write(this.Temp_dir);
                // A null or empty list is written as false, and Load then falls back to
                // DefFileTypes.
                if (this.FileTypes != null && this.FileTypes.Length > 0) {
                    f.Write(true);
                    f.Write((short)this.FileTypes.Length);
                    for (int i = 0; i < this.FileTypes.Length; i++) {
                        f.Write(this.FileTypes[i]);
                    }
                } else {
                    f.Write(false);
                }


                f.Write(this.ShowProgress);
                f.Write(this.ShowComplete);
                f.Write(this.ShowBox);


                f.Write(this.maxConn);
                f.Write(this.timeOut);

                f.Write(this.Shutdown);
                f.Write(this.Hungup);

                // Empty and null are both written as false, so after a reload both come back as
                // null.
                bool hasScanPath = !String.IsNullOrEmpty(this.ScanPath);
                f.Write(hasScanPath);
                if (hasScanPath) {
                    f.Write(this.ScanPath);
                }

                bool hasScanArg = !String.IsNullOrEmpty(this.ScanArg);
                f.Write(hasScanArg);
                if (hasScanArg) {
                    f.Write(this.ScanArg);
                }

                // From here the order matches Load's reads from useSystemProxy through
                // operaActive.
                f.Write(this.useSystemProxy);
                f.Write(this.FireFoxInt);
                f.Write(this.BrowserInt);
                f.Write(this.EnableScheduler);

                f.Write(this.StartSchedule.ToBinary());
                f.Write(this.Stopschedule.ToBinary());
                f.Write(RunOnStartup);
                f.Write(showIntNotification);
                f.Write(showVideoNotification);

                f.Write(minVidNotifySz);
                f.Write(dupAction);

                f.Write(monitorClipboard);
                f.Write(allowBrowserIfCancelled);

                f.Write(sort_order);
                f.Write(asc);
                f.Write(showHidden);

                // The password is written only when non-empty, after a flag that tells Load
                // whether to read it.
                f.Write(!String.IsNullOrEmpty(privatePassword));
                if (!String.IsNullOrEmpty(privatePassword)) {
                    f.Write(privatePassword);
                }
                f.Write(maxBPS);
                f.Write(clearHidden);

                f.Write(enableie);
                f.Write(chromeActive);
                f.Write(ffActive);
                f.Write(operaActive);
                
                f.Close();
            } catch (Exception ex) {
                XDM.Utils.Logger.Log(ex);
                try {
                    f.Close();
                } catch (Exception) { }
            }
        }

        /// <summary>
        /// The types are joined with single spaces and the trailing space is trimmed, so
        /// {"ZIP","RAR"} gives "ZIP RAR". A null FileTypes is first replaced by the default list.
        /// </summary>
        public String GetFileTypes() {
            String types = "";
            if (this.FileTypes == null) {
                this.FileTypes = DefFileTypes;
            }
            for (int i = 0; i < this.FileTypes.Length; i++) {
                types += this.FileTypes[i] + " ";
            }
            return types.Trim();
        }

        /// <summary>
        /// The result is not trimmed, so it ends with a space after "XZ".
        /// </summary>
        public String GetDefFileTypes() {
            String types = "";
            for (int i = 0; i < DefFileTypes.Length; i++) {
                types += DefFileTypes[i] + " ";
            }
            return types;
        }



        /// <summary>
        /// HelperConnection reads this to choose its client. Save writes it and Load reads it right
        /// after the scan settings.
        /// </summary>
        public bool useSystemProxy;

        public string recodingFolder = String.Empty;
        public bool isRecoding;

        public bool ShowProgress = true;

        public bool ShowComplete = true;

        public bool chromeActive = true;
        public bool operaActive = true;
        public bool ffActive = true;
        public bool enableie = true;

    }
}
