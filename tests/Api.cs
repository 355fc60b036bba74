using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MySqlConnector;

// Calls the program started by ./run.sh test and reaches its database.
static class Api
{
    static readonly HttpClient http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/") };
    const string Db = "Server=127.0.0.1;Port=3307;Database=dalteVo;User ID=dalteVo;Password=dalteVo";

    /// <summary>
    /// A fresh JsonSerializerOptions keeps property names as written, such as UserID, where
    /// JsonContent's default web options would camel-case them. The body is parsed as JSON whatever
    /// the status.
    /// </summary>
    public static JsonNode Post(string path, object body) =>
        JsonNode.Parse(http.PostAsync(path, JsonContent.Create(body, options: new System.Text.Json.JsonSerializerOptions())).Result.Content.ReadAsStringAsync().Result);

    public static HttpResponseMessage Get(string path) => http.GetAsync(path).Result;

    // the code hands its tables on as a JSON string in "datas"
    public static JsonArray Datas(JsonNode answer) => JsonNode.Parse((string)answer["datas"]).AsArray();

    /// <summary>
    /// Each call opens its own connection and returns the first column of the first row, or null
    /// when no rows come back. COUNT(*) arrives as a long.
    /// </summary>
    public static object Sql(string sql, params (string name, object value)[] parameters)
    {
        using var conn = new MySqlConnection(Db);
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// The key must be the program's own, since an open_Key over other text gets 9999. The same
    /// signature also serves as gametimeSHA for game start times.
    /// </summary>
    public static string Key(string text) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes("<HMAC_KEY>"), Encoding.UTF8.GetBytes(text)));

    public static string NewUser(int beans1 = 0, int beans2 = 0)
    {
        string id = "t" + Guid.NewGuid().ToString("N")[..12];
        Sql("INSERT INTO UserData (open_id, username, beans1, beans2) VALUES (@id, 'tester', @b1, @b2)", ("@id", id), ("@b1", beans1), ("@b2", beans2));
        return id;
    }

    // a [ValidateData] call's body: the user's open_id and open_Key and the fields given
    public static Dictionary<string, object> As(string id, params (string name, object value)[] fields)
    {
        var body = new Dictionary<string, object> { ["open_id"] = id, ["open_Key"] = Key(id) };
        foreach (var (name, value) in fields) body[name] = value;
        return body;
    }

    public static string Beans(string id) => (string)Sql("SELECT CONCAT(beans1, '/', beans2) FROM UserData WHERE open_id = @id", ("@id", id));

    public static string Code(this JsonNode answer) => (string)answer["code"];
}
