using System;
using KBiProdiBD;
using KBiProdiServer;

/// <summary>The application server stand-in, started in the test process on a free loopback port.</summary>
public sealed class StandIn : IDisposable
{
    public StandInServer Server = StandInServer.Start(0);

    public KBiProdi Connect()
    {
        var kbi = new KBiProdi();
        kbi.Set_Appserver("localhost", Server.Port.ToString());
        return kbi;
    }

    public KBiProdi LoggedIn()
    {
        var kbi = Connect();
        kbi.ProgramLogin(new object[] { "admin", "kactus" }, out _, out _);
        return kbi;
    }

    public void Restart()
    {
        Server.Stop();
        Server = StandInServer.Start(Server.Port);
    }

    public void Dispose() => Server.Stop();
}
