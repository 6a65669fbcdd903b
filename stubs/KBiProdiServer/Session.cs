// Stand-in for the application server behind IKBiProdiWCF, which can't be had here: one session a
// connection, answering each operation from the stand-in's SQLite database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KBiProdiBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KBiProdiServer
{
    sealed class Session : IKBiProdiWCF
    {
        readonly StandInServer server;
        string user;
        object company;

        public Session(StandInServer server) { this.server = server; }

        public object Call(MethodInfo operation, object[] args)
        {
            if (user == null && operation.Name != nameof(ProgramLogin))
                throw new InvalidOperationException("Debe iniciar sesión");
            try
            {
                return operation.Invoke(this, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>Runs the SQL with the values bound as @1, @2, ... and returns the rows it gives.</summary>
        object[] Query(string sql, IEnumerable<object> values, int count = -1)
        {
            using (var command = Command(sql, values))
            using (var reader = command.ExecuteReader())
            {
                var rows = new List<object>();
                while ((count < 0 || rows.Count < count) && reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                }
                return rows.ToArray();
            }
        }

        /// <summary>Runs the SQL with the values bound as @1, @2, ... and returns the number of rows it changed.</summary>
        int Execute(string sql, IEnumerable<object> values)
        {
            using (var command = Command(sql, values))
                return command.ExecuteNonQuery();
        }

        SqliteCommand Command(string sql, IEnumerable<object> values)
        {
            var command = new SqliteCommand(sql, server.Db);
            int i = 0;
            foreach (var value in values ?? Enumerable.Empty<object>())
                command.Parameters.AddWithValue("@" + ++i, value ?? DBNull.Value);
            return command;
        }

        string[] Providers()
        {
            return Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT IN ('USUARIOS', 'PROGRAMAS', 'SALIDAS', 'RMT', 'sqlite_sequence') ORDER BY name", null)
                .Select(row => (string)((object[])row)[0]).ToArray();
        }

        /// <summary>The provider's table name, quoted for SQL; a name that is no provider is a fault.</summary>
        string Table(string provider)
        {
            if (!Providers().Contains(provider))
                throw new ArgumentException("Proveedor desconocido: " + provider);
            return "\"" + provider + "\"";
        }

        string KeyColumn(string provider)
        {
            object ownerData = null;
            return "\"" + ((object[])AS_GetParams(provider, ref ownerData))[0] + "\"";
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (Query("SELECT USUARIO FROM USUARIOS WHERE USUARIO = @1 AND CLAVE = @2", pDataIN.Take(2)).Length == 0)
            {
                pDataOUT = null;
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            user = (string)pDataIN[0];
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public DateTime BuscarFechaServidor() { return DateTime.Now; }

        public void AsignaEmpresa(object[] pDataIN) { company = pDataIN[0]; }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN.Select(name => "USUARIO".Equals(name) ? user : "EMPRESA".Equals(name) ? company : null).ToArray();
            return 0;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1));
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames() { return string.Join(",", Providers()); }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            using (var command = new SqliteCommand("SELECT * FROM " + Table(ProviderName), server.Db))
            using (var reader = command.ExecuteReader())
                return Enumerable.Range(0, reader.FieldCount).Select(i => (object)reader.GetName(i)).ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var rows = Query(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Table(ProviderName) : CommandText, Params, Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Query("SELECT * FROM " + Table(ProviderName) + " WHERE " + KeyColumn(ProviderName) + " = @1", new[] { Row }).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            string keys = string.Join(", ", Data.Select((key, i) => "@" + (i + 1)));
            return Query("SELECT * FROM " + Table(ProviderName) + " WHERE " + KeyColumn(ProviderName) + " IN (" + keys + ")", Data);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    string values = string.Join(", ", row.Select((value, i) => "@" + (i + 1)));
                    Execute("INSERT INTO " + Table(ProviderName) + " VALUES (" + values + ")", row);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Params = Execute(CommandText, Params as object[] ?? new[] { Params });
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            if (Query("SELECT CODIGO FROM PROGRAMAS WHERE CODIGO = @1", new[] { pStCodProg }).Length == 0)
                throw new ArgumentException("El programa " + pStCodProg + " no existe");
            Execute("INSERT INTO SALIDAS (USUARIO, PROGRAMA, FECHA) VALUES (@1, @2, @3)", new object[] { user, pStCodProg, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(code =>
            {
                var found = Query("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = @1", new[] { code });
                if (found.Length == 0)
                    return "";
                string path = (string)((object[])found[0])[0];
                return (object)(string.IsNullOrEmpty(pStParams) ? path : path + " " + pStParams);
            }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            var id = Query("INSERT INTO RMT (USUARIO, EMPRESA, DATOS) VALUES (@1, @2, @3) RETURNING ID", new[] { user, company, string.Join("|", pDataIN) });
            return (int)(long)((object[])id[0])[0];
        }
    }
}
