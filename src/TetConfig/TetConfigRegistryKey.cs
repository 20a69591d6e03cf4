/*
 * Opens or creates a configuration key under HKEY_LOCAL_MACHINE in the 32-bit registry view, and
 * can extend the key's access list so the machine's users may read and write it. Create or Open
 * must succeed before AddFullAccessPermissions is called. Both keep the base key and the subkey
 * open in fields until Dispose releases them.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Tobii.EyeX.Common;

namespace Tobii.EyeX.Configuration.TetConfig
{
    /// <summary>
    /// Registry management class for the TetConfig Tobii Service
    /// </summary>
    public class TetConfigRegistryKey : DisposableBase
    {
        /// <summary>
        /// Combined with the fixed Registry32 view, this means 32-bit and 64-bit processes see the
        /// same key.
        /// </summary>
        private static readonly RegistryHive RegistryHive = RegistryHive.LocalMachine;
        private RegistryKey _baseKey;
        public const string RegistryPath = @"Software\Tobii\EyeXConfig";
        private RegistryKey _registryKey;

        /// <summary>
        /// Creates a Tobii\TetConfig registry hive using the default registry view. 
        /// If the registry hive already exists, it will be opened.
        /// </summary>
        /// <returns>true if a registry hive was created or already existing, false if there was an error</returns>
        public bool Create()
        {
            _baseKey = RegistryKey.OpenBaseKey(RegistryHive, RegistryView.Registry32);

            if (_baseKey == null) return false;

            // The key is opened writable. Create falls back to creating it only when it does not
            // exist yet.
            _registryKey = _baseKey.OpenSubKey(RegistryPath, true);

            if (_registryKey == null)
            {
                // CreateSubKey also creates any missing parent keys. Writing under
                // HKEY_LOCAL_MACHINE normally needs administrator rights.
                _registryKey = _baseKey.CreateSubKey(RegistryPath);

                if (_registryKey == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Opens an existing Tobii\TetConfig registry hive using default view (registry32 or registry64)
        /// </summary>
        /// <returns>true if success, false if the tetconfig registry does not exist</returns>
        public bool Open()
        {
            // Unlike Create, this never creates the key. When the key is missing, it releases the
            // base key and returns false.
            _baseKey = RegistryKey.OpenBaseKey(RegistryHive, RegistryView.Registry32);

            if (_baseKey == null) return false;

            _registryKey = _baseKey.OpenSubKey(RegistryPath, true);

            if (_registryKey == null)
            {
                _baseKey.Dispose();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds access for the machine's users to read and write the values of the Tobii\TetConfig
        /// registry hive; the key's existing access list is kept.
        /// </summary>
        public void AddFullAccessPermissions()
        {
            // Requires a successful Create or Open first, since the access list is read from and
            // written back to _registryKey.
            if (_registryKey == null)
            {
                throw new InvalidOperationException(
                    "A successful call to OpenTetconfigKey() must precede a call to AddFullAccessPermissionsForTetConfigKey().");
            }

            // Translating the well-known Builtin Users SID gives that group's account name
            // whatever language the system uses.
            var account = (NTAccount)new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Translate(typeof(NTAccount));
            // The inheritance flags carry the rule down to subkeys as well as applying it to this
            // key.
            var rule = new RegistryAccessRule(
                account.ToString(),
                RegistryRights.ReadKey | RegistryRights.WriteKey,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            );

            // The existing access list is read first and the new rule is added to it, so nothing
            // already granted is lost.
            var regSecurity = _registryKey.GetAccessControl();

            regSecurity.AddAccessRule(rule);
            _registryKey.SetAccessControl(regSecurity);
        }

        /// <summary>
        /// Both keys are released here; the subkey is released before the base key it was opened
        /// from.
        /// </summary>
        protected override void Dispose(bool disposeManaged)
        {
            if (disposeManaged)
            {
                if (_registryKey != null)
                    _registryKey.Dispose();

                if (_baseKey != null)
                    _baseKey.Dispose();
            }
        }
    }
}
