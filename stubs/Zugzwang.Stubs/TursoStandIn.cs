// Stand-in du serveur Turso (libSQL) : ce n'est pas le vrai service. Il répond à l'API HTTP « pipeline »
// (POST /v2/pipeline, jeton Bearer) en exécutant chaque requête « execute » ou « batch » sur un fichier SQLite local,
// et renvoie la forme JSON que lit src/Zugzwang.Turso/TursoHttpClient.cs.
// Réglages : Turso:AuthToken (jeton attendu), Turso:DatabasePath (fichier SQLite, relatif au dossier du programme).
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Zugzwang.Stubs;

public static class TursoStandIn
{
    public static void Map(WebApplication app)
    {
        var token = app.Configuration["Turso:AuthToken"];
        var path = Path.GetFullPath(app.Configuration["Turso:DatabasePath"] ?? "turso-standin.db", AppContext.BaseDirectory);
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();

        app.MapPost("/v2/pipeline", async (HttpRequest http) =>
        {
            if (string.IsNullOrEmpty(token) || http.Headers.Authorization.ToString() != $"Bearer {token}")
                return Results.Json(new { error = "Jeton d'accès absent ou invalide" }, statusCode: StatusCodes.Status401Unauthorized);

            var body = await JsonNode.ParseAsync(http.Body);

            // Un pipeline sans « baton » est un flux à lui seul : une connexion, fermée à la fin
            // (une transaction laissée ouverte est alors annulée, comme chez Turso).
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            raw.sqlite3_busy_timeout(connection.Handle, 5000);

            var results = new JsonArray();
            foreach (var request in body?["requests"]?.AsArray() ?? [])
            {
                // Only execute, batch and close are handled. The other Hrana request types, such
                // as sequence, describe or get_autocommit, get an UNSUPPORTED_REQUEST error in
                // this stub, whereas Turso runs them.
                results.Add(request?["type"]?.GetValue<string>() switch
                {
                    "execute" => Execute(connection.Handle!, request["stmt"]!),
                    "batch" => Batch(connection.Handle!, request["batch"]!),
                    "close" => Ok(new JsonObject { ["type"] = "close" }),
                    var type => Error($"Requête non prise en charge : {type}", "UNSUPPORTED_REQUEST")
                });
            }
            // The request's baton is never read, and the response always carries a null baton and
            // base_url. A client therefore cannot continue a stream across pipelines, unlike
            // Turso, which returns a baton for a stream left open.
            return Results.Json(new JsonObject { ["baton"] = null, ["base_url"] = null, ["results"] = results });
        });
    }

    private static JsonObject Execute(sqlite3 db, JsonNode stmt)
    {
        var rc = raw.sqlite3_prepare_v2(db, stmt["sql"]!.GetValue<string>(), out sqlite3_stmt statement);
        if (rc != raw.SQLITE_OK)
            return SqliteError(db, rc);

        using (statement)
        {
            // Arguments positionnels (« ? »), valeurs typées de libSQL.
            var args = stmt["args"]?.AsArray() ?? [];
            for (var i = 0; i < args.Count; i++)
                Bind(statement, i + 1, args[i]!);

            var cols = new JsonArray();
            var count = raw.sqlite3_column_count(statement);
            for (var c = 0; c < count; c++)
                cols.Add(new JsonObject
                {
                    ["name"] = raw.sqlite3_column_name(statement, c).utf8_to_string(),
                    ["decltype"] = raw.sqlite3_column_decltype(statement, c).utf8_to_string()
                });

            var changesBefore = raw.sqlite3_total_changes(db);
            var rows = new JsonArray();
            while ((rc = raw.sqlite3_step(statement)) == raw.SQLITE_ROW)
            {
                var row = new JsonArray();
                for (var c = 0; c < count; c++)
                    row.Add(ReadValue(statement, c));
                rows.Add(row);
            }
            if (rc != raw.SQLITE_DONE)
                return SqliteError(db, rc);

            return Ok(new JsonObject
            {
                ["type"] = "execute",
                ["result"] = new JsonObject
                {
                    ["cols"] = cols,
                    ["rows"] = rows,
                    ["affected_row_count"] = raw.sqlite3_total_changes(db) - changesBefore,
                    ["last_insert_rowid"] = raw.sqlite3_last_insert_rowid(db).ToString(CultureInfo.InvariantCulture)
                }
            });
        }
    }

    // Lot : chaque étape s'exécute si sa condition tient (« ok » : l'étape citée a réussi ; « not » : l'inverse).
    private static JsonObject Batch(sqlite3 db, JsonNode batch)
    {
        var stepResults = new JsonArray();
        var stepErrors = new JsonArray();
        // Only the not condition is recognised. Every other type, including the error, and and or
        // conditions of the Hrana protocol, is read as an ok condition on its step, unlike Turso,
        // which evaluates each of them.
        bool Holds(JsonNode? condition) => condition == null || (condition["type"]!.GetValue<string>() == "not"
            ? !Holds(condition["cond"])
            : stepResults[condition["step"]!.GetValue<int>()] != null);

        foreach (var step in batch["steps"]!.AsArray())
        {
            var outcome = Holds(step!["condition"]) ? Execute(db, step["stmt"]!) : null;
            stepResults.Add(outcome?["response"]?["result"]?.DeepClone());
            stepErrors.Add(outcome?["error"]?.DeepClone());
        }
        return Ok(new JsonObject
        {
            ["type"] = "batch",
            ["result"] = new JsonObject { ["step_results"] = stepResults, ["step_errors"] = stepErrors }
        });
    }

    private static void Bind(sqlite3_stmt statement, int index, JsonNode arg)
    {
        var value = arg["value"]?.ToString();
        _ = arg["type"]?.GetValue<string>() switch
        {
            "integer" => raw.sqlite3_bind_int64(statement, index, long.Parse(value!, CultureInfo.InvariantCulture)),
            "float" => raw.sqlite3_bind_double(statement, index, double.Parse(value!, CultureInfo.InvariantCulture)),
            "text" => raw.sqlite3_bind_text(statement, index, value),
            "blob" => raw.sqlite3_bind_blob(statement, index, Convert.FromBase64String(arg["base64"]!.ToString())),
            _ => raw.sqlite3_bind_null(statement, index)
        };
    }

    private static JsonObject ReadValue(sqlite3_stmt statement, int c) => raw.sqlite3_column_type(statement, c) switch
    {
        raw.SQLITE_INTEGER => new JsonObject
        {
            ["type"] = "integer",
            ["value"] = raw.sqlite3_column_int64(statement, c).ToString(CultureInfo.InvariantCulture)
        },
        raw.SQLITE_FLOAT => new JsonObject { ["type"] = "float", ["value"] = raw.sqlite3_column_double(statement, c) },
        raw.SQLITE_TEXT => new JsonObject { ["type"] = "text", ["value"] = raw.sqlite3_column_text(statement, c).utf8_to_string() },
        raw.SQLITE_BLOB => new JsonObject { ["type"] = "blob", ["base64"] = Convert.ToBase64String(raw.sqlite3_column_blob(statement, c)) },
        _ => new JsonObject { ["type"] = "null" }
    };

    private static JsonObject Ok(JsonObject response) => new() { ["type"] = "ok", ["response"] = response };

    private static JsonObject SqliteError(sqlite3 db, int rc) => Error(
        raw.sqlite3_errmsg(db).utf8_to_string(),
        (rc & 0xFF) switch { raw.SQLITE_CONSTRAINT => "SQLITE_CONSTRAINT", raw.SQLITE_BUSY => "SQLITE_BUSY", _ => "SQLITE_ERROR" });

    private static JsonObject Error(string message, string code) =>
        new() { ["type"] = "error", ["error"] = new JsonObject { ["message"] = message, ["code"] = code } };
}
