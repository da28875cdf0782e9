using System;
using System.Linq;

namespace Audible.Activation
{
    public class CAudibleActivation
    {
		private static string player_type = "audibleair";
		private static string player_manuf = "Vendorco,WinPhone";
        private static string activation_server = "https://www.licensing.example/cgi-bin/licensemgr.cgi";

        /// <summary>
        /// Each pair of hex characters becomes one byte of a 20-byte buffer, zero-padded. Example:
        /// "0A1B" gives 0A 1B followed by 18 zeros, which is 28 base64 characters. A trailing odd
        /// character is ignored. More than 40 hex characters throw.
        /// </summary>
        internal string base64EncodeDeviceID(string strDeviceID) 
        {
            try
            {
                Byte[] hexConvertedBytes = new Byte[20];
                for (int i = 0; i < strDeviceID.Length / 2; i++)
                {
                    string hexNumber = strDeviceID.Substring(2 * i, 2);
                    hexConvertedBytes[i] = Convert.ToByte(hexNumber, 16);
                }
                return System.Convert.ToBase64String(hexConvertedBytes);
            }
            catch (Exception e)
            {
                throw new Exception("Error in base64Encode" + e.Message);
            }
        }


        public string CreateActivationRequest(String username, String password, Byte[] deviceID, String device_model, bool register)
        {
            // optimistic assumption that the server will return a 20-byte long deviceID 
            Byte[] oneDeviceID = new Byte[20];

            // just in case the deviceID is longer than the 20-byte, only copy first 20  bytes 
            int len = Math.Min(deviceID.Length, 20);
            // If deviceID is shorter than 20 bytes, the rest of oneDeviceID stays zero.
            Buffer.BlockCopy(deviceID, 0, oneDeviceID, 0, len);

            String deviceIDString = "";
            for (int i = 0; i < oneDeviceID.Length; i++)
            {
                deviceIDString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X2}", oneDeviceID[i]);
            }
            // The caller-supplied values are escaped. player_type and player_manuf are appended as
            // they stand, so they must never contain '&', '=' or '#'.
            string uri = "https://www.licensing.example/cgi-bin/licensemgr.cgi?action="
                + (register ? "register" : "de-register")
                + "&player_id=" + Uri.EscapeDataString(base64EncodeDeviceID(deviceIDString))
                + "&user_alias=" + Uri.EscapeDataString(username)
                + "&password=" + Uri.EscapeDataString(password)
                + "&domain=www.licensing.example"
                + "&player_type=" + player_type
                + "&license_type=individual&license_name=&player_slots=8"
                + "&player_manuf=" + player_manuf
                + "&client_code=generic&player_model=" + Uri.EscapeDataString(device_model);
            return uri;
        }

        /// <summary>
        /// Returns the concatenated 70-byte signatures, or null if the response is malformed.
        /// Throws CActivationException if the server reports an error. response must not be null.
        /// </summary>
        public Byte[] ParseActivationResponse(Byte[] response)
        {
            CActivationResponseDataParser cDataParser = new CActivationResponseDataParser(response);
            return cDataParser.process();
        }

    }
}
