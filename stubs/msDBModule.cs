// Stand-in for the maker's msDBAPI.msDBModule (not to be had here): runs the program's SQL on MariaDB through MySqlConnector,
// in sql_mode MSSQL, turning the T-SQL forms MariaDB lacks into its own. Connection string "dalteVo" in Web.config.
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace msDBAPI
{
    public class msDBModule
    {
        public DataSet dbDataSet = new DataSet();

        public int ExecuteQuery(string table, string sql, params SqlParameter[] parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
            {
                if (dbDataSet.Tables.Contains(table)) dbDataSet.Tables.Remove(table);
                return new MySqlDataAdapter(cmd).Fill(dbDataSet, table);
            }
        }

        public object objExecuteQuery(string sql, SqlParameter[] parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
                return cmd.ExecuteScalar();
        }

        public int ExecuteNonQuery(string sql, SqlParameter[] parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
                return cmd.ExecuteNonQuery();
        }

        static MySqlConnection Open()
        {
            var conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["dalteVo"].ConnectionString);
            conn.Open();
            using (var cmd = new MySqlCommand("SET SESSION sql_mode='MSSQL'", conn)) cmd.ExecuteNonQuery();
            return conn;
        }

        static MySqlCommand Command(MySqlConnection conn, string sql, SqlParameter[] parameters)
        {
            var cmd = new MySqlCommand(ToMariaDB(sql), conn);
            foreach (var p in parameters)
                cmd.Parameters.AddWithValue(p.ParameterName, p.Value); // MySqlConnector binds "datalist" to @datalist too
            return cmd;
        }

        // EXEC sp_X @a = @x, @b = @y  ->  CALL sp_X(@x, @y);  ", * from T"  ->  ", T.* from T";  "--comment" -> "-- comment"
        static string ToMariaDB(string sql)
        {
            var exec = Regex.Match(sql, @"^\s*EXEC\s+(\w+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (exec.Success)
            {
                var args = exec.Groups[2].Value.Split(',').Where(a => a.Trim() != "").Select(a => a.Split('=').Last().Trim());
                return "CALL " + exec.Groups[1].Value + "(" + string.Join(", ", args) + ")";
            }
            sql = Regex.Replace(sql, @",\s*\*\s+from\s+(\S+)", ", $1.* from $1", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"--(?=\S)", "-- ");
        }
    }
}
