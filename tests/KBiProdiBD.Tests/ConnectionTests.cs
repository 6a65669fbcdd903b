/*
 * Checks how KBiProdi reports a call to a loopback port where nothing listens: it must surface as
 * a COMException whose message is a System.ServiceModel exception type name, two spaces, then the
 * inactivity text.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using KBiProdiBD;
using Xunit;

public class ConnectionTests
{
    [Fact]
    public void CallWithNoServerListeningReportsTheInactivityMessage()
    {
        // Binding port 0 and stopping at once gives a port that was free a moment ago and now has
        // no listener, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var kbi = new KBiProdi();
        kbi.Set_Appserver("localhost", port.ToString());
        var ex = Assert.Throws<COMException>(() => kbi.BuscarFechaServidor());
        Assert.Matches(@"^System\.ServiceModel\.\w+Exception  El tiempo de inactividad ha sido superado, por favor ingrese nuevamente$", ex.Message);
    }
}
