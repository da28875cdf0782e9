using System;
using System.IO ;
using System.Text ;

namespace Audible.Activation
{
    /// <summary>
    /// The response is text entries of the form "(key=value)", each optionally followed by '\n',
    /// then binary signature data. Each read consumes everything up to and including the matched
    /// entry, so keys must be read in the order they appear.
    /// </summary>
    class CActivationResponseDataParser
    {
        private static int SIGNATUE_SIZE = 70;
        private byte[] response_data; 
        private string s_response_data;
        private int pos;

        internal CActivationResponseDataParser(byte[]  response_data)
        {
            this.response_data = response_data; 
            // pos counts consumed characters, which equal byte offsets into response_data only
            // while the entry text is single-byte UTF-8.
            this.s_response_data = Encoding.UTF8.GetString(response_data, 0, response_data.Length);
        }

        private void checkForErrors()
        {
            // If no "audible_error" entry is present, nothing is consumed, so parsing continues
            // from the start.
            string error_string = this.extractValue("audible_error");
            if (error_string != null) 
            {
                throw new CActivationException(this.getActivationError(error_string));  
            }
        }

        internal byte[] process()
        {  
            this.checkForErrors();
            // -1 covers a missing entry, text that is not a number, and the literal "4294967295".
            if (this.extractValueInt("version") == -1) 
            {
                return null;
            }

            int slots = this.extractValueInt("filled_slot_count");
            if (slots == -1)
            {
                return null; 
            }

            int signature_size = this.extractValueInt("signature_size");
            // Only a signature size of exactly 70 is accepted.
            if (signature_size != CActivationResponseDataParser.SIGNATUE_SIZE) 
            {
                return null;
            }

            // Each slot has a "slot" entry and a "group_id" entry. group_id is read only to move
            // past it.
            for (int i = 0; i < slots; i++) 
            {
                if (this.extractValueInt("slot") == -1 ) 
                {
                    return null;
                }

                this.extractValueInt("group_id");
            }

            // Example: 3 slots give a 210-byte buffer. Slots with no data left stay zero-filled.
            byte[] signatures = new byte[slots*signature_size] ;

			MemoryStream mem = new MemoryStream(this.response_data, 0, this.response_data.Length, true);
			mem.Seek(this.pos, SeekOrigin.Current);
            for (int i = 0; i < slots; i++) 
            {
                if ((mem.Length - mem.Position) >= signature_size) 
                {
                    mem.Read(signatures, i*signature_size, signature_size);
                }
                else
                {
                    break;
                }
            } 

            return signatures; 
        }

        /// <summary>
        /// Returns the text between "(key=" and the next ')', so a value cannot contain ')'.
        /// Example: "(version=1)\n" returns "1" and advances 12 characters. If the key or the
        /// closing bracket is missing, it returns null and consumes nothing.
        /// </summary>
        private string extractValue(string key)
        {
            string data = "(" + key + "=";

            int indexValue = this.s_response_data.IndexOf(data) ;
            if (indexValue != -1)
            {
                int indexEndBracket = this.s_response_data.IndexOf(")", indexValue);
                if (indexEndBracket != -1)
                {
                    string ret = this.s_response_data.Substring(indexValue + data.Length, indexEndBracket - indexValue - data.Length) ; 
                    if (indexEndBracket + 1 < this.s_response_data.Length && this.s_response_data[indexEndBracket+1] == '\n') 
                    {
                        indexEndBracket += 1;
                    }

                    this.s_response_data = this.s_response_data.Substring(indexEndBracket + 1);
                    this.pos += indexEndBracket + 1 ;

                    return ret; 
                }
            }

            return null; 
        }


        private int extractValueInt(string key)
        {
            string s = this.extractValue(key);
            if (s == null)
            {
                return -1;
            }

            if (s.Equals("4294967295", StringComparison.OrdinalIgnoreCase)) 
            {
                return -1;
            }

            int res; 
            if(!int.TryParse(s, out res))
            {
                return -1; 
            }

            return res; 
        }

        static private string getActivationErrorResFromString(string error)
        {
            return null;
        }

        protected string getActivationError(string error)
        {
            string str = CActivationResponseDataParser.getActivationErrorResFromString(error);
            if (str != null) 
            {
                return str;
            }
            return error;
        }        
    }
}
