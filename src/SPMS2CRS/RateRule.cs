using System.Security.Cryptography;
using System.Text;

namespace SPMS2CRS {
    public class RateRule {

        /// <summary>
        /// The consumer_signature of the HostelWorld API: the lower-case hex SHA-1 of the UTF-8 bytes of
        /// the user name followed by the password.
        /// </summary>
        public static string getHostelWorldSignature(string pUserName, string pPassword) {
            StringBuilder vSignature = new StringBuilder();
            using (SHA1 vSHA1 = SHA1.Create()) {
                foreach (byte vByte in vSHA1.ComputeHash(Encoding.UTF8.GetBytes(pUserName + pPassword)))
                    vSignature.Append(vByte.ToString("x2"));
            }
            return vSignature.ToString();
        }
    }
}
