/*
 * Reads an optional developer token once, when the single shared instance is built, and exposes it
 * read-only. The token comes from a debug-enable file located through PathUtils. If that file is
 * missing or its text is not a GUID, the token stays Guid.Empty and HasDevSubProductToken stays
 * false.
 */
using System;
using Quest.Reactive.Utils;

namespace Quest.Reactive
{
    public sealed class DevelopmentEnvironment
    {
        private bool FHasDevSubProductToken = false;

        public bool HasDevSubProductToken
        {
            get
            {
                return FHasDevSubProductToken;
            }
        }

        private Guid FDevSubProductToken = Guid.Empty;

        public Guid DevSubProductToken
        {
            get
            {
                return FDevSubProductToken;
            }
        }

        /// <summary>
        /// FInstance is already created by its static initializer, so this null check only matters
        /// if that field were ever left unset.
        /// </summary>
        public static DevelopmentEnvironment Instance
        {
            get
            {
                if (FInstance == null)
                    FInstance = new DevelopmentEnvironment();

                return FInstance;
            }
        }

        /// <summary>
        /// Declared before FInstance so that static initialization assigns the logger first, ahead
        /// of the constructor that may log a parse failure.
        /// </summary>
        private static Log FLog = Log.Get();

        private static DevelopmentEnvironment FInstance = new DevelopmentEnvironment();


        private DevelopmentEnvironment()
        {
            Initialize();
        }

        private void Initialize()
        {
            FDevSubProductToken = GetDevSubProductTokenFromFile();
        }


        private Guid GetDevSubProductTokenFromFile()
        {
            try
            {
                // The flag is set only after the GUID parses, so a file holding bad text leaves
                // HasDevSubProductToken false.
                if (System.IO.File.Exists(PathUtils.GetEnableDevDebugFullPath()))
                {
                    var lTextFromFile = System.IO.File.ReadAllText(PathUtils.GetEnableDevDebugFullPath());
                    var lTokenFromFile = new Guid(lTextFromFile);
                    FHasDevSubProductToken = true;
                    return lTokenFromFile;
                }
            }
            catch (Exception e)
            {
                FLog.Error($"Fail to parse the text in 'reactive.devtest.enable' file to GUID: {Environment.NewLine}{e.Message}");
            }

            return Guid.Empty;
        }
    }

}
