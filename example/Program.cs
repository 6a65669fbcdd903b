// Does what a COM client of KBiProdi does: example <host> <port> <user> <password> <sql>
using System;
using KBiProdiBD;

var kbi = new KBiProdi();
kbi.Set_Appserver(args[0], args[1]);
int login = kbi.ProgramLogin(new object[] { args[2], args[3] }, out object data, out string error);
Console.WriteLine("ProgramLogin: " + login + " " + (data is object[] user ? string.Join(", ", user) : error));
if (login == 0)
{
    Console.WriteLine("BuscarFechaServidor: " + kbi.BuscarFechaServidor());
    if (kbi.EjecutarSQL(new object[] { args[4] }, out object rows, out string sqlError) == 0)
        foreach (object[] row in (object[])rows)
            Console.WriteLine(string.Join(" | ", row));
    else
        Console.WriteLine("EjecutarSQL: 1 " + sqlError);
}
kbi.Dispose();
