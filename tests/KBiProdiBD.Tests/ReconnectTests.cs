/*
 * Exercises KBiProdi after the server it logged in to goes away. Restart stops the server and
 * starts a new one on the same port with a freshly seeded in-memory database, and Server.Drop
 * resets open connections in the middle of a call.
 */
using System.Runtime.InteropServices;
using Xunit;

/// <summary>Lost connections: each test restarts its own stand-in on the same port.</summary>
public class ReconnectTests
{
    const string Inactivity = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

    [Fact]
    public void RetryingMembersReconnectAndLogInAgain()
    {
        using var standIn = new StandIn();
        var kbi = standIn.LoggedIn();
        object parameters = System.DBNull.Value, ownerData = null;

        // The new server's Session has no user, so this call only returns the seeded rows if
        // KBiProdi reconnected and logged in again by itself.
        standIn.Restart();
        kbi.AS_GetRecords("EMPLEADOS", -1, out int recsOut, 0, null, ref parameters, ref ownerData);
        Assert.Equal(3, recsOut);

        // Generic and AS_Execute are not retried: each fails with the inactivity message.
        standIn.Restart();
        Assert.Matches(@"^System\.ServiceModel\.\w+Exception" + Inactivity + "$",
            Assert.Throws<COMException>(() => kbi.Generic(new object[] { "USUARIO" }, out _)).Message);
        parameters = new object[] { 20, "Veinte" };
        Assert.Throws<COMException>(() => kbi.AS_Execute("EMPLEADOS", "INSERT INTO EMPLEADOS VALUES (@1, @2)", ref parameters, ref ownerData));

        // A count of 0 shows that the failed AS_Execute never inserted code 20; SQLite gives COUNT
        // as a long, hence 0L.
        Assert.Equal(0, kbi.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM EMPLEADOS WHERE CODIGO = 20" }, out object rows, out _));
        Assert.Equal(new object[] { new object[] { 0L } }, rows);

        // The connection is lost after the server has inserted the row: reported, not sent again.
        standIn.Server.Db.CreateFunction("CORTAR", () => { standIn.Server.Drop(); return 0; });
        kbi.EjecutarSQL(new object[] { "CREATE TRIGGER CORTE AFTER INSERT ON EMPLEADOS BEGIN SELECT CORTAR(); END" }, out _, out _);
        Assert.Throws<COMException>(() => kbi.EjecutarSQL(new object[] { "INSERT INTO EMPLEADOS (NOMBRE) VALUES ('Nuevo')" }, out _, out _));
        object delta = new object[] { new object[] { null, "Nuevo" } };
        Assert.Throws<COMException>(() => kbi.AS_ApplyUpdates("EMPLEADOS", delta, 0, out _, ref ownerData));
        kbi.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM EMPLEADOS WHERE NOMBRE = 'Nuevo'" }, out rows, out _);
        // Two failed calls that each inserted once give 2; a resend after the lost connection
        // would give more.
        Assert.Equal(new object[] { new object[] { 2L } }, rows);
    }

    [Fact]
    public void DisposeAbortsAFaultedChannel()
    {
        using var standIn = new StandIn();
        var kbi = standIn.LoggedIn();
        standIn.Server.Stop();
        Assert.Throws<COMException>(() => kbi.BuscarFechaServidor());
        kbi.Dispose();
    }
}
