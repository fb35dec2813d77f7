using Newtonsoft.Json;
using PelsaRo.Utilities;
using Microsoft.Extensions.Logging;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// The desktop's own settings: one JSON file under the user's application-data folder
    /// (%APPDATA%\PelsaRo\Settings.json), read once into Current and written back by Save. Values
    /// missing from the file keep the defaults below. The clinical system's own keys are kept as one
    /// string dictionary per SystemType and handed to the manager through ClinicalGet/ClinicalSet.
    /// </summary>
    public class Settings
    {
        internal static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaRo", "Settings.json");

        public static Settings Current { get; } = Load();

        /// <summary>
        /// The signed-in clinician, as written into audit records.
        /// </summary>
        public static string CurrentClinicalUser =>
            $"{Current.CurrentClinicianTitle} {Current.CurrentClinicianFirstName} {Current.CurrentClinicianSurname}".Trim();

        /// <summary>
        /// Raised when the selected practice changes or is cleared.
        /// </summary>
        public event EventHandler? PracticeContextChanged;

        public TServer Server { get; set; } = new TServer { URL = "https://clin.pelsaro.com/" };
        public TServer ServerAPI { get; set; } = new TServer { URL = "https://api.pelsaro.com/" };
        public TServer ServerAuth { get; set; } = new TServer { URL = "https://auth.pelsaro.com" };
        public TUser User { get; set; } = new TUser();
        public string SiteID { get; set; } = string.Empty;
        public SystemType SystemType { get; set; } = SystemType.Test;
        public bool Debug { get; set; }
        public bool LogFile { get; set; } = true;
        public bool ClinDebug { get; set; }
        public bool ClinAudit { get; set; } = true;
        public string IgnoreUpdatesUntil { get; set; } = string.Empty;
        public int? PollingInterval { get; set; }
        public bool NotificationsEnabled { get; set; } = true;
        public bool ShowMoreDetails { get; set; }
        public TViewport? EmbeddedWebView { get; set; }
        public bool OpenPelsaRoInViewer { get; set; }
        public bool FormFloatVisible { get; set; } = true;
        public bool FloatingBarVertical { get; set; }
        public bool FloatingBarCollapsed { get; set; }
        public Dictionary<string, TPosition> Positions { get; set; } = [];

        public string OptBPT { get; set; } = string.Empty;
        public string OptBPR { get; set; } = string.Empty;
        public string OptBPU { get; set; } = string.Empty;
        public string OptBPTExp { get; set; } = string.Empty;
        public string OptBPC { get; set; } = string.Empty;

        public string AID { get; set; } = string.Empty;
        public string PH { get; set; } = string.Empty;

        public string CurrentClinicianTitle { get; set; } = string.Empty;
        public string CurrentClinicianFirstName { get; set; } = string.Empty;
        public string CurrentClinicianSurname { get; set; } = string.Empty;
        public bool HasMultiplePractices { get; set; }
        public TPracticeSelection CurrentPractice { get; set; } = new TPracticeSelection();
        public string ODSCodeEnc { get; set; } = string.Empty;

        public bool UsePersonalTargetBPOverride { get; set; }
        public TTargetBP? DefaultPatientTargetBP { get; set; }

        public Dictionary<SystemType, Dictionary<string, string>> Clinical { get; set; } = [];

        /// <summary>
        /// True when EMIS is chosen but can't be used on this machine, so another system must be
        /// chosen in Settings.
        /// </summary>
        [JsonIgnore]
        public bool RequiresClinicalSystemSelection => SystemType == SystemType.Emis && !Emis.Manager.IsAvailable(out _);

        [JsonIgnore]
        public bool ClinicalDebugEnabled => ClinDebug;

        /// <summary>
        /// Reads the file, or gives the defaults when there is none or it can't be read.
        /// </summary>
        internal static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FilePath), SerializerSettings) ?? new Settings();
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, "Unable to read the settings file, using the defaults: " + ex.Message);
            }
            return new Settings();
        }

        static readonly JsonSerializerSettings SerializerSettings = new() { ObjectCreationHandling = ObjectCreationHandling.Replace };

        /// <param name="backup">Keeps the previous file as Settings.json.bak first.</param>
        /// <param name="forceConnection">Whether the server connection should be set up again; the
        /// addresses are read at start-up, so the file is all this writes.</param>
        public void Save(bool backup = false, bool forceConnection = false)
        {
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (backup && File.Exists(FilePath))
                {
                    File.Copy(FilePath, FilePath + ".bak", true);
                }
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        public TPosition Position(string label)
        {
            if (!Positions.TryGetValue(label, out var position))
            {
                Positions[label] = position = new TPosition();
            }
            return position;
        }

        /// <summary>
        /// A copy of the current clinical system's keys.
        /// </summary>
        public Dictionary<string, string> ClinicalGet() => ClinicalGet(SystemType);

        public Dictionary<string, string> ClinicalGet(SystemType systemType) =>
            Clinical.TryGetValue(systemType, out var keys) ? new Dictionary<string, string>(keys) : [];

        public void ClinicalSet(IDictionary<string, string> settings) => Clinical[SystemType] = new Dictionary<string, string>(settings);

        /// <summary>
        /// Also hands the flag to every clinical system, whose managers read it as "ClinDebug".
        /// </summary>
        public void SetClinicalDebug(bool enabled)
        {
            ClinDebug = enabled;
            foreach (var keys in Clinical.Values)
            {
                keys["ClinDebug"] = enabled.ToString();
            }
        }

        public void SetCurrentPractice(string id, string name, string odsCode, int? defaultTargetSystolic, int? defaultTargetDiastolic,
            int? targetBpOverAge, int? overAgeTargetSystolic, int? overAgeTargetDiastolic)
        {
            // The encoded ODS code belongs to the practice, so another practice needs it anew.
            if (!string.Equals(CurrentPractice.OdsCode, odsCode, StringComparison.OrdinalIgnoreCase))
            {
                ODSCodeEnc = string.Empty;
            }

            // The site ID follows the selected practice (SettingsUI's practice list copies it to
            // the username).
            if (!string.IsNullOrWhiteSpace(odsCode))
            {
                SiteID = odsCode;
            }

            CurrentPractice = new TPracticeSelection
            {
                Id = id ?? string.Empty,
                Name = name ?? string.Empty,
                OdsCode = odsCode ?? string.Empty,
                DefaultTargetSystolic = defaultTargetSystolic,
                DefaultTargetDiastolic = defaultTargetDiastolic,
                TargetBpOverAge = targetBpOverAge,
                OverAgeTargetSystolic = overAgeTargetSystolic,
                OverAgeTargetDiastolic = overAgeTargetDiastolic
            };
            PracticeContextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Forgets the practice context of the signed-in clinician, as on sign-in and sign-out.
        /// </summary>
        public void ClearPracticeContext()
        {
            CurrentPractice = new TPracticeSelection();
            HasMultiplePractices = false;
            ODSCodeEnc = string.Empty;
            PracticeContextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// EMIS files under the practice's organisation: its ODS code goes into the EMIS settings.
        /// </summary>
        public void ApplyCurrentPracticeConfiguration()
        {
            if (SystemType != SystemType.Emis || string.IsNullOrWhiteSpace(CurrentPractice.OdsCode))
            {
                return;
            }

            var keys = ClinicalGet(SystemType.Emis);
            keys["CDB"] = CurrentPractice.OdsCode;
            keys["tbReceivingOrganisation"] = "A" + CurrentPractice.OdsCode;
            keys["tbSendingOrganisation"] = "A" + CurrentPractice.OdsCode;
            Clinical[SystemType.Emis] = keys;
        }

        /// <summary>
        /// Fetches the encoded ODS code of the selected practice (used by the self-sign-up URL).
        /// </summary>
        public async Task GetCurrentPracticeOdsCodeEncAsync()
        {
            if (string.IsNullOrWhiteSpace(CurrentPractice.OdsCode) || string.IsNullOrWhiteSpace(NotificationIcon.OptBPT))
            {
                return;
            }

            try
            {
                var result = await Task.Run(() => WebAPI.TryAPI("api/practice/patient/EncryptUniqueCode", APIType.PostData,
                    new { otptqua = CurrentPractice.OdsCode }, new Progress<int>()));
                if (result.Success && !string.IsNullOrWhiteSpace(result.Data))
                {
                    ODSCodeEnc = Newtonsoft.Json.Linq.JObject.Parse(result.Data).Value<string>("key") ?? string.Empty;
                    Save(false);
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Warning, "Unable to get the encoded ODS code: " + ex.Message);
            }
        }

        /// <summary>
        /// The personal target when its override is on, else the practice's for that date of birth.
        /// </summary>
        public TTargetBP GetEffectiveTargetBP(DateTime dateOfBirth) =>
            UsePersonalTargetBPOverride && DefaultPatientTargetBP != null
                ? GetPersonalTargetBP()
                : CurrentPractice.GetTargetBP(new TTargetBP(), dateOfBirth);

        public TTargetBP GetPersonalTargetBP() => DefaultPatientTargetBP ?? new TTargetBP();

        /// <summary>
        /// The practice's default target, before any age rule.
        /// </summary>
        public TTargetBP GetPracticeTargetBP() => CurrentPractice.GetTargetBP(new TTargetBP(), DateTime.Today);

        public class TServer
        {
            public string URL { get; set; } = string.Empty;

            [JsonIgnore]
            public string Host => Uri.TryCreate(URL, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;

            [JsonIgnore]
            public string Protocol => Uri.TryCreate(URL, UriKind.Absolute, out var uri) ? uri.Scheme : string.Empty;

            /// <summary>
            /// The port written in the URL; null when it is the scheme's default.
            /// </summary>
            [JsonIgnore]
            public int? Port => Uri.TryCreate(URL, UriKind.Absolute, out var uri) && !uri.IsDefaultPort ? uri.Port : null;
        }

        public class TUser
        {
            public string Username { get; set; } = string.Empty;
        }

        public class TViewport
        {
            public int ViewportWidth { get; set; }
            public int ViewportHeight { get; set; }
        }

        /// <summary>
        /// A window's saved position; -1 means none saved yet.
        /// </summary>
        public class TPosition
        {
            public int X { get; set; } = -1;
            public int Y { get; set; } = -1;

            [JsonIgnore]
            public System.Drawing.Point Point
            {
                get => new(X, Y);
                set { X = value.X; Y = value.Y; }
            }
        }

        /// <summary>
        /// A home blood-pressure target; new ones start at 135/85.
        /// </summary>
        public class TTargetBP
        {
            public int Systolic { get; set; } = 135;
            public int Diastolic { get; set; } = 85;
        }

        public class TPracticeSelection
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string OdsCode { get; set; } = string.Empty;
            public int? DefaultTargetSystolic { get; set; }
            public int? DefaultTargetDiastolic { get; set; }
            public int? TargetBpOverAge { get; set; }
            public int? OverAgeTargetSystolic { get; set; }
            public int? OverAgeTargetDiastolic { get; set; }

            /// <summary>
            /// From the age the practice sets (TargetBpOverAge) its over-age target applies, below it
            /// its default target; a value the practice leaves unset comes from the fallback.
            /// </summary>
            public TTargetBP GetTargetBP(TTargetBP fallback, DateTime dateOfBirth)
            {
                var today = DateTime.Today;
                var age = today.Year - dateOfBirth.Year - (dateOfBirth.Date > today.AddYears(-(today.Year - dateOfBirth.Year)) ? 1 : 0);
                var overAge = TargetBpOverAge.HasValue && age >= TargetBpOverAge.Value;
                return new TTargetBP
                {
                    Systolic = (overAge ? OverAgeTargetSystolic : null) ?? DefaultTargetSystolic ?? fallback.Systolic,
                    Diastolic = (overAge ? OverAgeTargetDiastolic : null) ?? DefaultTargetDiastolic ?? fallback.Diastolic
                };
            }
        }
    }
}
