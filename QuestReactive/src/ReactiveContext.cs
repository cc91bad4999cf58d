/*
 * Builds the per-process identity attached to events: a new session GUID, a hashed user id and a
 * hashed machine id. Create picks a user lookup strategy for the current OS, then Init fills the
 * three properties once. A machine id comes from the Windows registry when available, otherwise
 * from a GUID kept in a file so it stays the same across runs. User and machine ids are reported
 * only as SHA-1 hex digests.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Quest.Reactive.Utils;

namespace Quest.Reactive
{
    internal class ReactiveContext
    {
        private readonly IUserRetrievalStrategy _userRetrivalStrategy;
        private readonly Configuration _configuration;

        /// <summary>
        /// macOS is tested before Linux, and any other OS gets the Windows strategy.
        /// </summary>
        internal static ReactiveContext Create(Configuration configuration)
        {
            IUserRetrievalStrategy lUserRetrievalStrategy;

            if (SystemUtils.IsMacOSX())
            {
                lUserRetrievalStrategy = new OSXUserRetrievalStrategy();
            }
            else if (SystemUtils.IsLinux())
            {
                lUserRetrievalStrategy = new LinuxUserRetrievalStrategy();
            }
            else
            {
                lUserRetrievalStrategy = new WindowsUserRetrievalStrategy();
            }

            var lReactiveContext = new ReactiveContext(lUserRetrievalStrategy, configuration);
            // Must run before the properties are read, because they are set only here and are
            // otherwise null or Guid.Empty.
            lReactiveContext.Init();
            return lReactiveContext;
        }

        protected ReactiveContext(IUserRetrievalStrategy userRetrivalStrategy, Configuration configuration)
        {
            _userRetrivalStrategy = userRetrivalStrategy;
            _configuration = configuration;
        }

        private void Init()
        {
            SessionId = Guid.NewGuid();
            UserHash = GetUserHash();
            MachineId = GetMachineIdHash();
        }

        public Guid SessionId { get; private set; }

        public string MachineId { get; private set; }

        public string UserHash { get; private set; }

        /// <summary>
        /// The user id gets the machine GUID as a prefix when configured to, or when the strategy
        /// calls the id well known, so shared system accounts still hash differently on each
        /// machine. For example, Windows SID "S-1-5-18" becomes "&lt;machine guid&gt;/S-1-5-18"
        /// before hashing.
        /// </summary>
        protected string GetUserHash()
        {
            string lUserSsid = _userRetrivalStrategy.GetUser();
            if (_configuration.IsGenUserHashWithMachineId() || _userRetrivalStrategy.IsWellKnown(lUserSsid))
                lUserSsid = $"{GetMachineId()}/{lUserSsid}";

            return SHA1(lUserSsid);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes into a 20-byte SHA-1 digest and returns it as 40 lowercase hex
        /// characters.
        /// </summary>
        protected virtual string SHA1(string value)
        {
            //this is one way hash of the user
            using (var lSha1 = new SHA1CryptoServiceProvider())
            {
                var lInputBytes = Encoding.UTF8.GetBytes(value);
                lInputBytes = lSha1.ComputeHash(lInputBytes);
                var lSb = new StringBuilder();

                foreach (var lByte in lInputBytes)
                {
                    lSb.Append(lByte.ToString("x2").ToLower());
                }

                return lSb.ToString();
            }
        }
        /// <summary>
        /// Hashes the GUID in its default hyphenated text form.
        /// </summary>
        private string GetMachineIdHash() => SHA1(GetMachineId().ToString());

        /// <summary>
        /// Can run twice during Init, once for the user hash and once here. The first call writes
        /// the file and the second reads it back, so both see the same GUID.
        /// </summary>
        protected virtual Guid GetMachineId()
        {
            if (SystemUtils.IsWindows())
            {
                //on windows check the registry 
                var lMachineIdFromRegistry = GetMachineIdFromRegistry();
                if (lMachineIdFromRegistry != null)
                    return new Guid(lMachineIdFromRegistry.ToString());
            }

            //Linux has no "Machine Identification" per se, so we'll make one by generating a new Guid and storing the result in a file
            var newGuid = Guid.NewGuid();
            var machineIDFilePath = PathUtils.GetMachineIDFileFullPath();
            if (File.Exists(machineIDFilePath))
            {
                try
                {
                    // If the file holds unparsable text the error is logged and the freshly
                    // generated GUID is saved in its place.
                    newGuid = new Guid(File.ReadAllText(machineIDFilePath));
                }
                catch (Exception e)
                {
                    Log.Get().Error(GetType().FullName + ".GetMachineId(...) Get machine id " + machineIDFilePath + " failed.", e);
                    // The replacement GUID is returned and saved, so later calls read it instead
                    // of failing again.
                    File.WriteAllText(machineIDFilePath, newGuid.ToString());
                }
            }
            else
            {
                // The data folder is created before the first write of the machine id file.
                if (!Directory.Exists(PathUtils.GetDataFolderinLocalAppData()))
                    Directory.CreateDirectory(PathUtils.GetDataFolderinLocalAppData());

                File.WriteAllText(machineIDFilePath, newGuid.ToString());
            }

            return newGuid;
        }

        /// <summary>
        /// Returns the MachineGuid value under HKLM\SOFTWARE\Microsoft\Cryptography, or null when
        /// the key or value is absent or any access error occurs.
        /// </summary>
        private string GetMachineIdFromRegistry()
        {
            // On a 64-bit OS look in the 64-bit registry view, else in the 32-bit view
            var hklmKeyView = (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            try
            {
                // Both keys are disposed when the block ends, including on the return from inside
                // it.
                using (var baseRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, hklmKeyView))
                using (var idRegKey = baseRegKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (idRegKey != null)
                {
                    var uuId = idRegKey.GetValue("MachineGuid");
                    if (uuId != null) // UUID has some value
                        return (string)uuId;
                }
            }
            catch
            {
                return null;
            }
            return null;
        }
    }

}
