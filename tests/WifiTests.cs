using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NETCONLib;
using PlatformInvoke;
using Xunit;

// One class, so that the tests run one at a time: the WLAN stand-in keeps one hosted network per process.
public class WifiTests : IDisposable
{
    readonly wifi w = new wifi();

    public void Dispose()
    {
        // Stops any hosted network the test started so it isn't still active in the next test.
        w.StopAP();
    }

    /// <summary>
    /// Same call shape as the "status" command: a 32-slot peer buffer, the state as the result, and
    /// the peer count through out.
    /// </summary>
    wifi._WLAN_HOSTED_NETWORK_STATE Status(out uint count, out wifi._WLAN_HOSTED_NETWORK_PEER_STATE[] peers)
    {
        peers = new wifi._WLAN_HOSTED_NETWORK_PEER_STATE[32];
        wifi._WLAN_HOSTED_NETWORK_STATE state;
        count = w.GetWifiStatus(peers, out state);
        return state;
    }

    [Fact]
    public void NicsListsEachAdapterWithItsState()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // Console output is captured, and finally puts the real writer back even if EnumerateNICs
        // throws.
        try { w.EnumerateNICs(); }
        finally { Console.SetOut(console); }
        string[] lines = output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // These assertions assume the test machine lists exactly two adapters, the first up and
        // the second down.
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(": connected", lines[0]);
        Assert.EndsWith(": disconnected", lines[1]);
    }

    [Fact]
    public void StartShowsPeersUntilStop()
    {
        // Two MACs, comma-separated; the test expects them back in this order as peers 0 and 1.
        Environment.SetEnvironmentVariable("WLAN_STUB_PEERS", "aa:bb:cc:dd:ee:01,aa:bb:cc:dd:ee:02");
        Assert.Equal(0u, w.StartAP("Home", "12345678", 8));
        uint count;
        wifi._WLAN_HOSTED_NETWORK_PEER_STATE[] peers;
        Assert.Equal(wifi._WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active, Status(out count, out peers));
        Assert.Equal(2u, count);
        Assert.Equal(new byte[] { 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0x02 }, peers[1].PeerMacAddress.ucDot11MacAddress);
        Assert.Equal(wifi._WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_authenticated, peers[1].PeerAuthState);
        w.StopAP();
        Assert.NotEqual(wifi._WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active, Status(out count, out peers));
        // 12 characters but 36 bytes: longer than the 32 bytes an SSID holds, so the start fails.
        Assert.Equal(87u, w.StartAP("我的家庭无线网络热点信号", "12345678", 8));
    }

    [Fact]
    public void StatusBeforeStartIsUnavailable()
    {
        uint count;
        wifi._WLAN_HOSTED_NETWORK_PEER_STATE[] peers;
        Assert.Equal(wifi._WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_unavailable, Status(out count, out peers));
        Assert.Equal(0u, count);
    }

    [Fact]
    public void ShortPasswordFailsTheStart()
    {
        uint count;
        wifi._WLAN_HOSTED_NETWORK_PEER_STATE[] peers;
        // A seven-character password is one short of the eight a WPA2 passphrase needs, so the
        // start gives 87, the Win32 ERROR_INVALID_PARAMETER code. The network is never enabled, so
        // no virtual adapter appears.
        Assert.Equal(87u, w.StartAP("Home", "1234567", 8));
        Assert.NotEqual(wifi._WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active, Status(out count, out peers));
        Assert.False(w.FindMiniWifiAdapter());
    }

    [Fact]
    public void FindSeesTheVirtualAdapterOnceStarted()
    {
        Assert.False(w.FindMiniWifiAdapter());
        Assert.Equal(0u, w.StartAP("Home", "12345678", 8));
        Assert.True(w.FindMiniWifiAdapter());
    }

    [Fact]
    public void ShareNeedsTheActiveNetworkAndUnshareTurnsItOff()
    {
        // Sharing before any start fails, because the active hosted network isn't there yet.
        Assert.False(w.ShareConnection("localhost"));
        Assert.Equal(0u, w.StartAP("Home", "12345678", 8));
        Assert.True(w.ShareConnection("localhost"));
        NetSharingManagerClass sMgr = new NetSharingManagerClass();
        Func<bool> anyShared = () => sMgr.EnumEveryConnection.Cast<INetConnection>()
            .Any(c => sMgr.get_INetSharingConfigurationForINetConnection(c).SharingEnabled);
        Assert.True(anyShared());
        w.DisableShareConnection();
        Assert.False(anyShared());
    }

    [Fact]
    public void DnsResolvesOnlyKnownNames()
    {
        Assert.True(w.DnsTest("localhost"));
        // The .invalid top-level name is reserved never to resolve.
        Assert.False(w.DnsTest("nothing.invalid"));
    }

    [Fact]
    public void SerialIsTheChainedMd5OfTheCpuId()
    {
        string cpu = w.GetCPUSerialNumber();
        Assert.NotEqual("AABBCCDDEEFF112233445566", cpu);
        byte[] bytes = Encoding.Default.GetBytes(cpu);
        // Chained XOR from a seed of 0x9: each byte is XORed with the previous result. For "AB",
        // 0x41^0x09=0x48, then 0x42^0x48=0x0A.
        byte previous = 0x9;
        for (int i = 0; i < bytes.Length; i++)
            previous = bytes[i] ^= previous;
        byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Encoding.Default.GetString(bytes)));
        string hex = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        // The serial is the first 16 hex digits of the MD5 in four dash-joined groups; a hash
        // starting 900150983cd24fb0 gives 9001-5098-3cd2-4fb0.
        Assert.Equal(string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4)), w.GetSN());
    }

    [Fact]
    public void Md5HashesAndVerifies()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", w.GetMd5Hash(MD5.Create(), "abc"));
        // This passes with an upper-case hash, so verifying doesn't depend on the case of the hex.
        Assert.True(w.VerifyMd5Hash(MD5.Create(), "abc", "900150983CD24FB0D6963F7D28E17F72"));
        Assert.False(w.VerifyMd5Hash(MD5.Create(), "abd", "900150983cd24fb0d6963f7d28e17f72"));
    }

    [Fact]
    public void AesRoundTripsOnlyWithTheRightKey()
    {
        byte[] key = Encoding.UTF8.GetBytes("0123456789abcdef");
        byte[] iv = Encoding.UTF8.GetBytes("fedcba9876543210");
        byte[] cipher = w.EncryptStringToBytes_Aes("hello hotspot", key, iv);
        Assert.Equal("hello hotspot", w.DecryptStringFromBytes_Aes(cipher, key, iv));
        // An empty plain text is rejected with ArgumentNullException, not encrypted.
        Assert.Throws<ArgumentNullException>(() => w.EncryptStringToBytes_Aes("", key, iv));
        string wrong;
        // With a wrong key the decryption can either throw a padding CryptographicException or
        // give other text; the test accepts both.
        try { wrong = w.DecryptStringFromBytes_Aes(cipher, Encoding.UTF8.GetBytes("0123456789abcdeX"), iv); }
        catch (CryptographicException) { wrong = null; }
        Assert.NotEqual("hello hotspot", wrong);
    }
}
