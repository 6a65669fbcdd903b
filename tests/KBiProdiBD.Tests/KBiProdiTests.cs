/*
 * These tests drive KBiProdi the way a COM client does, through a client got from the StandIn
 * fixture. xUnit builds one StandIn for the whole class, so most facts log in on that shared
 * instance and must not depend on rows written by other facts. Each fact logs in, calls one group
 * of operations and checks the out values and return codes. Server-side failures are expected to
 * surface as COMException carrying the server's message.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>KBiProdi used as a COM client uses it, against a shared stand-in.</summary>
public class KBiProdiTests : IClassFixture<StandIn>
{
    readonly StandIn standIn;

    public KBiProdiTests(StandIn standIn) { this.standIn = standIn; }

    [Fact]
    public void LogIn()
    {
        var kbi = standIn.Connect();
        // Before a login, every operation except ProgramLogin is rejected with this message.
        Assert.Equal("Debe iniciar sesión", Assert.Throws<COMException>(() => kbi.BuscarFechaServidor()).Message);

        Assert.Equal(1, kbi.ProgramLogin(new object[] { "admin", "mala" }, out _, out string error));
        Assert.Equal("Usuario o clave no válidos", error);

        Assert.Equal(0, kbi.ProgramLogin(new object[] { "admin", "kactus" }, out object data, out _));
        Assert.Equal(new object[] { "admin" }, data);
    }

    [Fact]
    public void ServerDate()
    {
        // The one-minute margin on either side allows for the time between the server reading its
        // clock and this side reading its own.
        Assert.InRange(standIn.LoggedIn().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void RunSql()
    {
        var kbi = standIn.LoggedIn();
        // 2 is bound to @1, so the rows with CODIGO 2 and 3 come back, each as an array of its
        // column values.
        Assert.Equal(0, kbi.EjecutarSQL(new object[] { "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO >= @1", 2 }, out object rows, out _));
        Assert.Equal(new object[] { new object[] { "Luis Pérez" }, new object[] { "Marta Ruiz" } }, rows);

        // An SQL error does not throw: the call returns 1 and puts the database's message in
        // error.
        Assert.Equal(1, kbi.EjecutarSQL(new object[] { "SELEC 1" }, out _, out string error));
        Assert.Contains("syntax error", error);
    }

    [Fact]
    public void ReadProviderData()
    {
        var kbi = standIn.LoggedIn();
        object ownerData = null;
        Assert.Contains("EMPLEADOS", ((string)kbi.AS_GetProviderNames()).Split(','));
        Assert.Equal(new object[] { "CODIGO", "NOMBRE" }, kbi.AS_GetParams("EMPLEADOS", ref ownerData));

        object parameters = DBNull.Value;
        // A count of -1 asks for every row, and a null command text reads the whole provider
        // table. SQLite integers come back as long, hence 1L.
        var all = (object[])kbi.AS_GetRecords("EMPLEADOS", -1, out int recsOut, 0, null, ref parameters, ref ownerData);
        Assert.Equal(3, recsOut);
        Assert.Equal(new object[] { 1L, "Ana Gómez" }, all[0]);

        // A single value that is not an array is bound as @1.
        parameters = 3;
        var one = kbi.AS_GetRecords("EMPLEADOS", -1, out recsOut, 0, "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO = @1", ref parameters, ref ownerData);
        Assert.Equal(new object[] { new object[] { "Marta Ruiz" } }, one);
        Assert.Equal(1, recsOut);

        Assert.Equal(new object[] { 2L, "Luis Pérez" }, kbi.AS_RowRequest("EMPLEADOS", 2, 0, ref ownerData));
        Assert.Equal(new object[] { new object[] { 1L, "Ana Gómez" }, new object[] { 3L, "Marta Ruiz" } },
            kbi.AS_DataRequest("EMPLEADOS", new object[] { 1, 3 }));
        // Passing DBNull.Value as the key list gives an empty result.
        Assert.Equal(new object[0], kbi.AS_DataRequest("EMPLEADOS", DBNull.Value));
    }

    [Fact]
    public void WriteProviderData()
    {
        // This fact uses its own StandIn, disposed at the end, so its inserts and updates never
        // reach the shared fixture.
        using var own = new StandIn();
        var kbi = own.LoggedIn();
        object ownerData = null;
        var rows = new object[] { new object[] { 10, "Diez" }, new object[] { 11, "Once" } };
        // A batch with no failures gives DBNull.Value and an error count of 0. Each row's values
        // are inserted in column order.
        Assert.Equal(DBNull.Value, kbi.AS_ApplyUpdates("EMPLEADOS", rows, 0, out int errorCount, ref ownerData));
        Assert.Equal(0, errorCount);
        Assert.Equal(new object[] { new object[] { 10L, "Diez" }, new object[] { 11L, "Once" } },
            kbi.AS_DataRequest("EMPLEADOS", new object[] { 10, 11 }));

        // CODIGO 1 already belongs to Ana Gómez, so the insert is refused and the result is an
        // array of error messages.
        Assert.IsType<object[]>(kbi.AS_ApplyUpdates("EMPLEADOS", new object[] { new object[] { 1, "Otra" } }, 0, out errorCount, ref ownerData));
        Assert.Equal(1, errorCount);

        object parameters = new object[] { "Décimo", 10 };
        kbi.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET NOMBRE = @1 WHERE CODIGO = @2", ref parameters, ref ownerData);
        // After the call, parameters no longer holds the bound values but the number of rows
        // changed.
        Assert.Equal(1, parameters);
        Assert.Equal(new object[] { 10L, "Décimo" }, kbi.AS_RowRequest("EMPLEADOS", 10, 0, ref ownerData));
    }

    [Fact]
    public void CompanyAndGeneric()
    {
        var kbi = standIn.LoggedIn();
        kbi.AsignaEmpresa(new object[] { "EMP01" });
        Assert.Equal(0, kbi.Generic(new object[] { "USUARIO", "EMPRESA" }, out object values));
        Assert.Equal(new object[] { "admin", "EMP01" }, values);
        // Passing DBNull.Value as the list of names gives a single null.
        Assert.Equal(0, kbi.Generic(DBNull.Value, out values));
        Assert.Equal(new object[] { null }, values);
    }

    [Fact]
    public void RecordProgramExit()
    {
        var kbi = standIn.LoggedIn();
        long Exits()
        {
            kbi.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM SALIDAS WHERE USUARIO = 'admin' AND PROGRAMA = 'NOMINA'" }, out object rows, out _);
            return (long)((object[])((object[])rows)[0])[0];
        }
        // The shared fixture may already hold exits from other facts, so the check compares
        // against the count before the call rather than a fixed number.
        long before = Exits();
        kbi.ActualizarSalidas("NOMINA");
        Assert.Equal(before + 1, Exits());

        // An unknown program code is refused with this message.
        Assert.Equal("El programa NADA no existe", Assert.Throws<COMException>(() => kbi.ActualizarSalidas("NADA")).Message);
    }

    [Fact]
    public void ProgramPaths()
    {
        standIn.LoggedIn().BuscarPathProgramaArreglo(new object[] { "NOMINA", "NADA" }, "-e 01", "A", "admin", out object paths);
        // Each code maps to its path with the parameters added after one space, and an unknown
        // code gives an empty string.
        Assert.Equal(new object[] { @"C:\Kactus\Nomina.exe -e 01", "" }, paths);
    }

    [Fact]
    public void GenerateRmt()
    {
        var kbi = standIn.LoggedIn();
        kbi.AsignaEmpresa(new object[] { "EMP02" });
        // The values are stored joined with "|", so { "vacaciones", 5 } becomes "vacaciones|5".
        // The id that comes back is the one used to read the row again.
        int id = kbi.GenerarRMT(new object[] { "vacaciones", 5 });
        kbi.EjecutarSQL(new object[] { "SELECT USUARIO, EMPRESA, DATOS FROM RMT WHERE ID = @1", id }, out object rows, out _);
        Assert.Equal(new object[] { new object[] { "admin", "EMP02", "vacaciones|5" } }, rows);
    }
}
