/*
 * Holds the user's configuration and writes it as XML to UserConfigPath, either directly or
 * through a LooseRunner. It also builds the lookup of step values the UI can show. Entries come
 * from MachiningStep properties marked with PresentAttribute, plus any extras in
 * AdditionalStepPresentAccess. UserConfig.DisplayedStepPresentKeyList then picks which of them are
 * shown and in what order.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Licenses;
using Hi.MachiningSteps;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace HiNC_2025_win_desktop.Environments {
    /// <summary>
    /// The "User Service" provide a service to save a "UserConfig" config-file.
    /// The "User Service" also provide a collection of pre-setting values for the display of the UI.
    /// </summary>
    public class UserService : IDisposable {
        private readonly ILogger _logger;
        LooseRunner SaveConfigLooseRunner;

        public UserConfig UserConfig { get; set; } = new UserConfig();
        public string? UserConfigPath { get; set; }
        /// <summary>
        /// Physics options are enabled only when the user asks for them and the DevelopmentCall
        /// feature is logged in.
        /// </summary>
        public bool EnablePhysics { get { return UserConfig.ShowPhysicsOptions && IsPhysicsLicensed; } }
        public bool IsPhysicsLicensed { get { return License.IsLoggedIn(AuthFeature.DevelopmentCall); } }

        public object? SelectedItem { get; set; }

        public Dictionary<string, PresentAccess> AdditionalStepPresentAccess { get; set; } = new Dictionary<string, PresentAccess>();
        #region UserService

        public UserService(ILogger logger) {
            _logger = logger;
            SaveConfigLooseRunner = new LooseRunner(logger);
        }

        public UserService(UserConfig userConfig, ILogger logger) : this(logger) {
            UserConfig = userConfig;
        }

        /// <summary>
        /// With no path set nothing is written; write failures are logged and not rethrown.
        /// </summary>
        public void SaveUserConfig() {
            try {
                if (UserConfigPath != null) {
                    XmlUtil.MakeXmlSourceToFile(UserConfig, UserConfigPath);
                }
            } catch (Exception ex) {
                _logger?.LogError(ex, "{Message}", ex.Message);
            }
        }

        public void LooseSaveUserConfig() {
            // The cancellation token is not used; the save itself runs unchanged inside the runner
            // created in the constructor.
            SaveConfigLooseRunner.TryRun((token) => {
                SaveUserConfig();
            });
        }

        public Dictionary<string, PresentAccess> StepPresentAccessDictionary {
            get {
                // Rebuilt on every read through reflection: each public MachiningStep property
                // carrying PresentAttribute becomes an entry keyed by the property name, whose
                // getter reads that property from a given step.
                Dictionary<string, PresentAccess> baseDictionary = typeof(MachiningStep).GetProperties()
                    .Where(p => p.GetCustomAttribute<PresentAttribute>() != null)
                    .ToDictionary(prop => prop.Name, prop => new PresentAccess(prop.GetCustomAttribute<PresentAttribute>() !, (step) => prop.GetValue(step)));

                // Additional entries come first; the Dictionary constructor throws on a duplicate
                // key, so an additional key equal to a property name makes this getter throw.
                return new Dictionary<string, PresentAccess>(AdditionalStepPresentAccess.Concat(baseDictionary));
            }
        }
        public List<string> CandidateStepPresentKeyList => StepPresentAccessDictionary.Keys.ToList();
        public List<KeyValuePair<string, PresentAccess>> DisplayedStepPresentAccessList {
            get {
                List<string> displayedStepPresentKeyList = UserConfig.DisplayedStepPresentKeyList;
                List<KeyValuePair<string, PresentAccess>> result = new List<KeyValuePair<string, PresentAccess>>(displayedStepPresentKeyList.Count);
                Dictionary<string, PresentAccess> stepPresentAccessDictionary = StepPresentAccessDictionary;
                // Keeps the user's order and skips keys that do not resolve in the current
                // dictionary.
                foreach (string key in displayedStepPresentKeyList) {
                    if (stepPresentAccessDictionary.TryGetValue(key, out PresentAccess? access)) {
                        result.Add(new KeyValuePair<string, PresentAccess>(key, access));
                    }
                }
                return result;
            }
        }
        #endregion
        #region IDisposable

        private bool disposedValue;

        /// <summary>
        /// The disposedValue flag makes repeat calls do nothing; the runner is disposed only on the
        /// disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    SaveConfigLooseRunner.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose() {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
