namespace EWPForDummies.Tests;

public class AdminTests
{
    sealed class Socket : ISocket { public string Host; public string GetHostName() => Host; }

    /// <summary>
    /// Writes the fields of a save request in sequence: a bool, the group name, yaml text with its
    /// UIS header line, the target path under expand_world, and an empty last string.
    /// </summary>
    static ZPackage SaveRequest(string file)
    {
        var p = new ZPackage();
        p.Write(false); p.Write("g1"); p.Write("# UIS:g1 guest\n- prefab: Boar\n  type: create\n"); p.Write("expand_world/" + file); p.Write("");
        return p;
    }

    /// <summary>
    /// A reply to a peer carries a package as its first argument; its int and bool come before the
    /// message, so both are read and dropped.
    /// </summary>
    static string Answer((long target, string method, object[] args) sent)
    {
        var p = new ZPackage(((ZPackage)sent.args[0]).GetArray());
        p.ReadInt(); p.ReadBool();
        return p.ReadString();
    }

    [Fact]
    public void TheServerRefusesAPeerNotOnTheAdminList()
    {
        Host.Start();
        var rpc = ZRoutedRpc.instance;
        // The socket gives Steam_2002 as host name, the same string added to the admin list before
        // the second save.
        ZNet.instance.Peers.Add(new ZNetPeer { m_uid = 2002, m_playerName = "Guest", m_socket = new Socket { Host = "Steam_2002" } });
        rpc.Receive(2002, "EWPFD_Save", SaveRequest("expand_prefabs_guest.yaml"));
        Assert.Contains("Only admins", Answer(rpc.Sent.Last(s => s.target == 2002)));
        Assert.False(File.Exists(Path.Combine(Host.Scripts, "expand_prefabs_guest.yaml")));
        ZNet.instance.Admins.Add("Steam_2002");
        rpc.Receive(2002, "EWPFD_Save", SaveRequest("expand_prefabs_guest.yaml"));
        Assert.True(File.Exists(Path.Combine(Host.Scripts, "expand_prefabs_guest.yaml")));
    }

    [Fact]
    public void AClientTheServerCallsNoAdminSeesSavingDisabledAndTheBanners()
    {
        Host.Start();
        Host.Close();
        StandIn.World.Leave();
        // With host: false the world runs as a client, so the only message sent is the request to
        // the server, target 1.
        StandIn.World.Start(host: false);
        try
        {
            Host.Run("wait 0.1");
            var ask = ZRoutedRpc.instance.Sent.Single();
            Assert.Equal(1, ask.target);
            var answer = new ZPackage();
            answer.Write(10); answer.Write(false); answer.Write("1.64.0");
            ZRoutedRpc.instance.Receive(1, "EWPFD_File", answer);
            Host.Write("Scripts");
            Host.Click("+ New script");
            var screen = Host.Screen();
            Assert.Contains("You are not an admin on this server", screen);
            Assert.Contains("This server runs Expand World Prefabs 1.64.0", screen);
            // The dash between the control number and '[' is how the dump marks the Save button,
            // which this asserts as disabled.
            Assert.Matches(@"\d+-\[Save script", screen);
        }
        finally
        {
            // Restoring a hosting world here keeps every later test on the host setup even if an
            // assert above failed.
            Host.Close();
            StandIn.World.Leave();
            StandIn.World.Start();
            Host.Run("wait 0.1");
        }
    }
}
