// Stand-in for IMI.SqlWrapper, the product maker's SQL wrapper, which no registry serves.
// It runs a stored procedure by name on MariaDB through MySqlConnector, binding parameters by name.
using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace IMI.SqlWrapper
{
    public enum SqlType { BIGINT, NVARCHAR, NUMERIC, DATETIME, VARCHAR, VarChar, DateTime }

    public class DBFactory : IDisposable
    {
        private readonly MySqlConnection connection;
        private readonly MySqlCommand command;

        /// <summary>
        /// Opens the connection string named dsnName in the configuration file. A connection that
        /// cannot be opened throws with DB_CONNECTIVITY_FAILURE in its message.
        /// </summary>
        public DBFactory(string dsnName)
        {
            try
            {
                connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[dsnName].ConnectionString);
                connection.Open();
            }
            catch (Exception ex)
            {
                throw new DataException("DB_CONNECTIVITY_FAILURE " + dsnName + ": " + ex.Message, ex);
            }
            command = new MySqlCommand { Connection = connection, CommandType = CommandType.StoredProcedure };
        }

        public void AddInParam(string name, SqlType type, object value)
        {
            // A number may arrive as text: blank text is sent as NULL, other text as it is.
            if ((type == SqlType.NUMERIC || type == SqlType.BIGINT) && value is string && ((string)value).Trim() == "")
                value = null;
            command.Parameters.Add(new MySqlParameter(name, DbTypeOf(type)) { Value = value ?? DBNull.Value });
        }

        public void AddOutParam(string name, SqlType type, int size)
        {
            command.Parameters.Add(new MySqlParameter(name, DbTypeOf(type), size) { Direction = ParameterDirection.Output });
        }

        public void RunProc(string proc)
        {
            command.CommandText = proc;
            command.ExecuteNonQuery();
        }

        public void RunProc(string proc, out DataTable table)
        {
            command.CommandText = proc;
            table = new DataTable();
            using (MySqlDataReader reader = command.ExecuteReader())
                table.Load(reader);
        }

        public void RunProc(string proc, out IDataReader reader, int behaviour)
        {
            command.CommandText = proc;
            reader = command.ExecuteReader();
        }

        public object GetOutValue(string name)
        {
            return command.Parameters[name].Value;
        }

        public void Dispose()
        {
            if (command != null) command.Dispose();
            if (connection != null) connection.Dispose();
        }

        private static MySqlDbType DbTypeOf(SqlType type)
        {
            switch (type)
            {
                case SqlType.BIGINT: return MySqlDbType.Int64;
                case SqlType.NUMERIC: return MySqlDbType.Decimal;
                case SqlType.DATETIME:
                case SqlType.DateTime: return MySqlDbType.DateTime;
                default: return MySqlDbType.VarChar;
            }
        }
    }
}
