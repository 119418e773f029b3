/*
 * Runs a console loop that reads one command per line, splits it into space-separated words and
 * hands them to Run, which calls the matching method on a single shared wifi instance and prints
 * its result. Run returns false for an unknown command or a guarded command short of arguments,
 * and Main then prints Usage. Any exception from a command, such as a bad number or bad Base64,
 * prints its message and the loop goes on to the next line.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PlatformInvoke
{
    class Program
    {
        /// <summary>
        /// Printed whenever Run returns false. Arguments are split on spaces, so an SSID, password,
        /// key or text typed here can't contain a space.
        /// </summary>
        const string Usage = "commands: nics | start SSID PASSWORD PEERS | status | stop | find | share WEBSITE | unshare | flow"
            + " | dns WEBSITE | sn | md5 TEXT | verify TEXT HASH | encrypt KEY IV TEXT | decrypt KEY IV BASE64 | quit";

        // Reads one command a line until the input ends or quit; one wifi serves them all.
        static void Main(string[] args)
        {
            wifi w = new wifi();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries drops the empty words that repeated spaces would make, so a
                // blank or all-space line gives an empty array and is skipped.
                string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0)
                    continue;
                if (a[0] == "quit")
                    break;
                // A failing command ends only that command; for example "start Home pass x" makes
                // int.Parse throw, and the message is printed.
                try
                {
                    if (!Run(w, a))
                        Console.WriteLine(Usage);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        // Returns false for an unknown command or one short of arguments.
        static bool Run(wifi w, string[] a)
        {
            switch (a[0])
            {
                case "nics":
                    w.EnumerateNICs();
                    break;
                // The when guards make a short command fall through to default; "start Home pass"
                // has Length 3, fails a.Length > 3, and prints Usage.
                case "start" when a.Length > 3:
                    Console.WriteLine(w.StartAP(a[1], a[2], int.Parse(a[3])));
                    break;
                case "status":
                    // There are 32 slots for peers, and the count that comes back can be larger,
                    // so the loop below stops at whichever is smaller.
                    wifi._WLAN_HOSTED_NETWORK_PEER_STATE[] peers = new wifi._WLAN_HOSTED_NETWORK_PEER_STATE[32];
                    wifi._WLAN_HOSTED_NETWORK_STATE state;
                    uint count = w.GetWifiStatus(peers, out state);
                    Console.WriteLine(state + ", " + count + " peers");
                    for (int i = 0; i < count && i < peers.Length; i++)
                        Console.WriteLine(string.Join(":", peers[i].PeerMacAddress.ucDot11MacAddress.Select(b => b.ToString("x2"))) + " " + peers[i].PeerAuthState);
                    break;
                case "stop":
                    w.StopAP();
                    break;
                case "find":
                    Console.WriteLine(w.FindMiniWifiAdapter());
                    break;
                case "share" when a.Length > 1:
                    Console.WriteLine(w.ShareConnection(a[1]) + " " + w.ShareAdapterName);
                    break;
                case "unshare":
                    w.DisableShareConnection();
                    break;
                case "flow":
                    double flow = 0, speed = 0;
                    // Both values start at zero and are filled through ref.
                    w.GetShareFlow(ref flow, ref speed);
                    Console.WriteLine("flow " + flow + " bytes, speed " + speed + " bits");
                    break;
                case "dns" when a.Length > 1:
                    Console.WriteLine(w.DnsTest(a[1]));
                    break;
                case "sn":
                    Console.WriteLine(w.GetSN());
                    break;
                case "md5" when a.Length > 1:
                    Console.WriteLine(w.GetMd5Hash(MD5.Create(), a[1]));
                    break;
                case "verify" when a.Length > 2:
                    Console.WriteLine(w.VerifyMd5Hash(MD5.Create(), a[1], a[2]));
                    break;
                case "encrypt" when a.Length > 3:
                    // The key and IV are the UTF-8 bytes of the typed words, so the byte count,
                    // not the character count, is what the cipher gets. The text is the fourth
                    // word and is passed first.
                    Console.WriteLine(Convert.ToBase64String(w.EncryptStringToBytes_Aes(a[3], Encoding.UTF8.GetBytes(a[1]), Encoding.UTF8.GetBytes(a[2]))));
                    break;
                case "decrypt" when a.Length > 3:
                    // Convert.FromBase64String throws FormatException on input that isn't Base64,
                    // and Main prints that message.
                    Console.WriteLine(w.DecryptStringFromBytes_Aes(Convert.FromBase64String(a[3]), Encoding.UTF8.GetBytes(a[1]), Encoding.UTF8.GetBytes(a[2])));
                    break;
                default:
                    // This covers unknown words and every guarded case whose argument count
                    // failed.
                    return false;
            }
            return true;
        }
    }
}
