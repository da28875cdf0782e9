using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading.Tasks;

namespace AudibleWin32Adapter
{
    /// <summary>
    /// Property names are lowercase so they match the JSON keys "service" and "accounts" by name.
    /// </summary>
    public class LegacyCredentialRequest
    {
        public string service { get; set; }
        public string[] accounts { get; set; }
    }

    public class LegacyCredentials
    {
        // Native Credential Manager access for legacy generic credentials.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            /// <summary>
            /// Field order and types mirror the native CREDENTIALW layout that PtrToStructure
            /// copies from, so reordering or retyping a field corrupts every read.
            /// </summary>
            public int Flags;
            public int Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        /// <summary>
        /// SetLastError is needed on CredRead and CredDelete so GetLastWin32Error returns their
        /// failure code, which is how a missing target is told apart from a real error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        private static extern void CredFree(IntPtr credential);

        private const int CRED_TYPE_GENERIC = 1;
        private const int ERROR_NOT_FOUND = 1168;
        /// <summary>
        /// The limit is repeated in the error message in Parse, so change both together.
        /// </summary>
        private const int MAX_ACCOUNTS = 16;

        // Helpers that do not touch the credential store.
        internal static string TargetName(string service, string account)
        {
            // Example: "svc" and "alice" give "svc/alice". Parse forbids '/' in account names, so
            // the last '/' always separates service from account.
            return service + "/" + account;
        }

        internal static string DecodeBlob(byte[] blob)
        {
            return Encoding.UTF8.GetString(blob);
        }

        // input: JSON { "service": "...", "accounts": ["name1", "name2", ...] }.
        // Returns JSON { "<account>": "<credential-value>" | null, ... }.
        public Task<object> ReadLegacy(object input)
        {
            LegacyCredentialRequest request = Parse(input);
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string account in request.accounts)
            {
                // A repeated account name overwrites its earlier entry, so each name appears once
                // in the output. A missing credential maps to null.
                result[account] = Read(TargetName(request.service, account));
            }
            return Task.FromResult<object>(JsonConvert.SerializeObject(result));
        }

        // input: same request as ReadLegacy. Deletes exactly those targets from the native
        // store; missing targets are not errors, the first other failure is thrown after all are tried.
        public Task<object> DeleteLegacy(object input)
        {
            LegacyCredentialRequest request = Parse(input);
            int failure = 0;
            foreach (string account in request.accounts)
            {
                if (!CredDelete(TargetName(request.service, account), CRED_TYPE_GENERIC, 0))
                {
                    int error = Marshal.GetLastWin32Error();
                    // Only the first error other than not-found is kept, and the loop continues so
                    // later accounts are still deleted.
                    if (error != ERROR_NOT_FOUND && failure == 0)
                    {
                        failure = error;
                    }
                }
            }
            if (failure != 0)
            {
                throw new Win32Exception(failure);
            }
            return Task.FromResult<object>(null);
        }

        // The credential blob holds the UTF-8 bytes of the credential value.
        private static string Read(string target)
        {
            IntPtr ptr;
            if (!CredRead(target, CRED_TYPE_GENERIC, 0, out ptr))
            {
                int error = Marshal.GetLastWin32Error();
                if (error == ERROR_NOT_FOUND)
                {
                    return null;
                }
                throw new Win32Exception(error);
            }
            // CredFree runs in finally so the native buffer is released even if marshalling or
            // decoding throws.
            try
            {
                CREDENTIAL cred = (CREDENTIAL)Marshal.PtrToStructure(ptr, typeof(CREDENTIAL));
                // A zero-size blob gives an empty string rather than null, which keeps an empty
                // stored value distinct from a missing one.
                byte[] blob = new byte[cred.CredentialBlobSize];
                if (cred.CredentialBlobSize > 0)
                {
                    Marshal.Copy(cred.CredentialBlob, blob, 0, cred.CredentialBlobSize);
                }
                string value = DecodeBlob(blob);
                // This wipes the managed byte copy; the returned string still holds the value.
                Array.Clear(blob, 0, blob.Length);
                return value;
            }
            finally
            {
                CredFree(ptr);
            }
        }

        private static LegacyCredentialRequest Parse(object input)
        {
            // input must be a JSON string; any other type fails this cast.
            LegacyCredentialRequest request = JsonConvert.DeserializeObject<LegacyCredentialRequest>((string)input);
            if (request == null || String.IsNullOrEmpty(request.service))
            {
                throw new ArgumentException("service is required");
            }
            if (request.accounts == null || request.accounts.Length == 0 || request.accounts.Length > MAX_ACCOUNTS)
            {
                throw new ArgumentException("accounts must list 1 to 16 names");
            }
            foreach (string account in request.accounts)
            {
                if (String.IsNullOrEmpty(account) || account.IndexOf('/') >= 0)
                {
                    throw new ArgumentException("account names must be non-empty and contain no '/'");
                }
            }
            return request;
        }
    }
}
