using System.Data.Common;
using System.Text;
using VelvoRix.Data;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace VelvoRix.Services;

public static class BaseCopier
{
	/// <summary>An insert carries at most this many parameters — the limit the drivers have.</summary>
	private const int MaxParameters = 900;

	private const string PostgresProvider = "Npgsql.EntityFrameworkCore.PostgreSQL";

	/// <summary>
	/// Copies the whole base of <paramref name="source"/> into <paramref name="target"/> — into the
	/// one that is there, which must be empty. Orders keep their ids, references with them; the
	/// pictures of the orders are left out when the copy is without them.
	/// </summary>
	public static async Task CopyAsync(
		AppDbContext source, AppDbContext target, bool photos = true, CancellationToken cancel = default)
	{
		var from = source.Database.GetDbConnection();
		var to = target.Database.GetDbConnection();
		// Every command carries the context's current transaction, if any. The connections are not
		// opened here and must already be open.
		var fromTransaction = source.Database.CurrentTransaction?.GetDbTransaction();
		var toTransaction = target.Database.CurrentTransaction?.GetDbTransaction();
		// The PostgreSQL provider means a base on a server; any other is treated as a SQLite file.
		var fromServer = source.Database.ProviderName == PostgresProvider;
		var toServer = target.Database.ProviderName == PostgresProvider;
		var copied = new List<IEntityType>();

		foreach (var table in Tables(target.Model))
		{
			if (!photos && table.ClrType == typeof(Data.Entities.OrderPhotoData)) continue;

			var name = table.GetTableName()!;
			var inSource = await ColumnsAsync(from, fromTransaction, fromServer, name, cancel);
			var inTarget = await ColumnsAsync(to, toTransaction, toServer, name, cancel);
			// Only columns present in both bases are copied, in the model's order. That order is
			// the one both the SELECT and each row's values follow. A column missing on either
			// side is left to the target's default.
			var columns = table.GetProperties()
				.Where(p => inSource.Contains(p.GetColumnName()) && inTarget.Contains(p.GetColumnName()))
				.Select(p => new Column(p.GetColumnName(), ProviderType(p)))
				.ToList();
			// A table with no column in common is neither read nor added to copied, so its
			// sequence is left as it is.
			if (columns.Count == 0) continue;
			copied.Add(table);

			var names = string.Join(", ", columns.Select(c => Quote(c.Name)));
			await using var read = from.CreateCommand();
			read.Transaction = fromTransaction;
			read.CommandText = $"SELECT {names} FROM {Quote(table.GetTableName()!)}";

			await using var reader = await read.ExecuteReaderAsync(cancel);
			var batch = new List<object[]>();
			// Rows per insert keep the parameters under the limit: with 7 columns, 900 / 7 gives
			// 128 rows and 896 parameters. It is never below one row.
			var perInsert = Math.Max(1, MaxParameters / columns.Count);
			while (await reader.ReadAsync(cancel))
			{
				var row = new object[columns.Count];
				for (var i = 0; i < columns.Count; i++)
					row[i] = reader.IsDBNull(i) ? DBNull.Value : Read(reader, i, columns[i].Type);
				batch.Add(row);
				if (batch.Count < perInsert) continue;
				await InsertAsync(to, toTransaction, table.GetTableName()!, names, batch, cancel);
				batch.Clear();
			}
			if (batch.Count > 0) await InsertAsync(to, toTransaction, table.GetTableName()!, names, batch, cancel);
		}

		if (!toServer) return;
		// The ids were given outright; a base on a server creates the next one on its own,
		// and starts at numbers that are already taken. Each sequence is set behind the ids it has.
		// `SELECT setval(sequence, GREATEST(max(id) + 1, floor))` — the next order's number comes
		// after the copied ones, but never below its first one.
		foreach (var table in copied)
		{
			if (IdentityColumn(table) is not { } identity) continue;
			await using var command = to.CreateCommand();
			command.Transaction = toTransaction;
			var sequenceTable = Quote(table.GetTableName()!);
			// Only the WorkOrders table takes its floor from OrderNumberService; every other table
			// starts at 1.
			var first = table.GetTableName() == "WorkOrders" ? OrderNumberService.FloorSql(true) : "1";
			// The third argument false makes the next value handed out exactly the one given. With
			// a highest id of 41 and a floor of 1, the next id is 42. An empty table counts as 0,
			// so its next id is its floor.
			command.CommandText =
				$"SELECT setval(pg_get_serial_sequence('{sequenceTable}', '{identity}'), " +
				$"GREATEST(COALESCE((SELECT MAX({Quote(identity)}) FROM {sequenceTable}), 0) + 1, {first}), false)";
			await command.ExecuteNonQueryAsync(cancel);
		}
	}

	/// <summary>
	/// Empties the base — the tables, not the file it is kept in. A base on a server is emptied
	/// here; one in a file is closed first and the file replaced, which is plainer. The tables go
	/// in one statement, together, for the references between them.
	/// </summary>
	public static async Task ClearAsync(AppDbContext target, CancellationToken cancel = default)
	{
		if (target.Database.ProviderName != PostgresProvider)
			throw new InvalidOperationException("Only a base on a server is emptied in place; " +
				"a SQLite base is replaced as a file.");

		await using var command = target.Database.GetDbConnection().CreateCommand();
		command.Transaction = target.Database.CurrentTransaction?.GetDbTransaction();
		// One statement, so the references between the tables — clients, cars — need no order.
		command.CommandText = "TRUNCATE TABLE "
			+ string.Join(", ", Tables(target.Model).Select(t => Quote(t.GetTableName()!)))
			+ " RESTART IDENTITY CASCADE";
		await command.ExecuteNonQueryAsync(cancel);
	}

	/// <summary>
	/// Holds the rows of the work-order photos aside in a temporary table, until
	/// <see cref="PutPhotosBackAsync"/> — for a base on a server, where one big table is copied
	/// away and back instead of being cleared and filled again.
	/// </summary>
	public static async Task SetPhotosAsideAsync(AppDbContext target, CancellationToken cancel = default)
	{
		var photos = Quote(target.Model.FindEntityType(typeof(Data.Entities.OrderPhotoData))!.GetTableName()!);
		await ExecuteAsync(target,
			$"CREATE TEMP TABLE photos_aside ON COMMIT DROP AS SELECT \"Id\", \"Jpeg\" FROM {photos}", cancel);
	}

	/// <summary>Sets the pictures held aside back — only those that belong to existing photos.</summary>
	public static async Task PutPhotosBackAsync(AppDbContext target, CancellationToken cancel = default)
	{
		var data = Quote(target.Model.FindEntityType(typeof(Data.Entities.OrderPhotoData))!.GetTableName()!);
		var header = Quote(target.Model.FindEntityType(typeof(Data.Entities.OrderPhoto))!.GetTableName()!);
		await ExecuteAsync(target,
			$"INSERT INTO {data} (\"Id\", \"Jpeg\") SELECT a.\"Id\", a.\"Jpeg\" FROM photos_aside a " +
			$"JOIN {header} p ON p.\"Id\" = a.\"Id\" AND p.\"Size\" = length(a.\"Jpeg\") " +
			$"ON CONFLICT (\"Id\") DO NOTHING", cancel);
	}

	/// <summary>Runs an SQL statement against a base on a server, the transaction of the context if there is one.</summary>
	private static async Task ExecuteAsync(AppDbContext target, string sql, CancellationToken cancel)
	{
		if (target.Database.ProviderName != PostgresProvider)
			throw new InvalidOperationException("Only a base on a server keeps the pictures of the photos.");
		await using var command = target.Database.GetDbConnection().CreateCommand();
		command.Transaction = target.Database.CurrentTransaction?.GetDbTransaction();
		command.CommandText = sql;
		await command.ExecuteNonQueryAsync(cancel);
	}

	/// <summary>
	/// How many rows every table of a base holds — what a transfer compares to be sure nothing
	/// was lost on the way.
	/// </summary>
	public static async Task<Dictionary<string, long>> CountRowsAsync(AppDbContext db, CancellationToken cancel = default)
	{
		var counts = new Dictionary<string, long>();
		// The connection is opened here, since the commands below are run on it directly.
		await db.Database.OpenConnectionAsync(cancel);
		var connection = db.Database.GetDbConnection();
		foreach (var table in Tables(db.Model))
		{
			await using var command = connection.CreateCommand();
			command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
			command.CommandText = $"SELECT COUNT(*) FROM {Quote(table.GetTableName()!)}";
			counts[table.GetTableName()!] = Convert.ToInt64(await command.ExecuteScalarAsync(cancel));
		}
		return counts;
	}

	/// <summary>The columns a table has — what makes a copy between two bases of different versions still work.</summary>
	private static async Task<HashSet<string>> ColumnsAsync(
		DbConnection connection, DbTransaction? transaction, bool server, string table,
		CancellationToken cancel)
	{
		await using var command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = server
			? "SELECT column_name FROM information_schema.columns " +
				"WHERE table_schema = current_schema() AND table_name = @table"
			: "SELECT name FROM pragma_table_info(@table)";
		var parameter = command.CreateParameter();
		parameter.ParameterName = "@table";
		parameter.Value = table;
		command.Parameters.Add(parameter);

		// Column names are matched case-sensitively against the model's names.
		var columns = new HashSet<string>(StringComparer.Ordinal);
		await using var reader = await command.ExecuteReaderAsync(cancel);
		while (await reader.ReadAsync(cancel)) columns.Add(reader.GetString(0));
		return columns;
	}

	/// <summary>
	/// The tables in an order a row to the table it refers to goes before it — the check of the
	/// references stays, and a table of its own references is not expected.
	/// </summary>
	private static List<IEntityType> Tables(IModel model)
	{
		var all = model.GetEntityTypes().Where(t => t.GetTableName() is not null).ToList();
		var ordered = new List<IEntityType>();
		while (all.Count > 0)
		{
			// A table is ready once every table it refers to is already ordered. A reference to
			// itself passes here and is refused just below.
			var next = all.Where(t => t.GetForeignKeys().All(fk =>
					fk.PrincipalEntityType == t || ordered.Contains(fk.PrincipalEntityType)))
				.ToList();
			if (next.Count == 0)
				throw new InvalidOperationException(
					"The tables refer to each other in a circle: " + string.Join(", ", all.Select(t => t.GetTableName())));
			if (next.Any(t => t.GetForeignKeys().Any(fk => fk.PrincipalEntityType == t)))
				throw new InvalidOperationException(
					"A table refers to itself — the copy would need to set those references afterwards.");
			// Within one layer the tables are sorted by name, so the order is the same on every
			// run.
			ordered.AddRange(next.OrderBy(t => t.GetTableName(), StringComparer.Ordinal));
			all.RemoveAll(next.Contains);
		}
		return ordered;
	}

	private static async Task InsertAsync(
		DbConnection connection, DbTransaction? transaction, string table, string names, List<object[]> rows,
		CancellationToken cancel)
	{
		await using var insert = connection.CreateCommand();
		insert.Transaction = transaction;
		var text = new StringBuilder($"INSERT INTO {Quote(table)} ({names}) VALUES ");
		var parameter = 0;
		for (var r = 0; r < rows.Count; r++)
		{
			text.Append(r == 0 ? "(" : ", (");
			for (var c = 0; c < rows[r].Length; c++)
			{
				var p = insert.CreateParameter();
				// Parameter numbers run on across rows, @p0 up to rows × columns − 1.
				p.ParameterName = "@p" + (parameter++);
				p.Value = rows[r][c];
				insert.Parameters.Add(p);
				text.Append(c == 0 ? "" : ", ").Append(p.ParameterName);
			}
			text.Append(')');
		}
		insert.CommandText = text.ToString();
		await insert.ExecuteNonQueryAsync(cancel);
	}

	/// <summary>
	/// The name of the column that fills its row itself — an identity number, which is given
	/// outright here, because it is the link between the tables. Null when a table has none.
	/// </summary>
	private static string? IdentityColumn(IEntityType table)
	{
		// Only a single-column key of int or long that is generated on add counts. Composite keys
		// and other key types give null, and their table gets no sequence reset.
		if (table.FindPrimaryKey()?.Properties is not [{ ValueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd } id]
			|| (id.ClrType != typeof(int) && id.ClrType != typeof(long)))
			return null;
		return id.GetColumnName();
	}

	/// <summary>
	/// The type a column is read as and written with — through the converter of its property, so
	/// no enum or date goes between two bases as text that cannot be put back as it was.
	/// </summary>
	private static Type ProviderType(IProperty property)
	{
		// The provider type is read rather than the property's own, and Nullable is stripped, so
		// Read sees the plain stored type.
		var type = property.GetTypeMapping().Converter?.ProviderClrType ?? property.ClrType;
		return Nullable.GetUnderlyingType(type) ?? type;
	}

	/// <summary>One value of a reader, as its type — before it is given to the other base.</summary>
	private static object Read(DbDataReader reader, int i, Type type)
	{
		if (type == typeof(string)) return reader.GetString(i);
		if (type == typeof(int)) return reader.GetInt32(i);
		if (type == typeof(long)) return reader.GetInt64(i);
		if (type == typeof(bool)) return reader.GetBoolean(i);
		if (type == typeof(decimal)) return reader.GetDecimal(i);
		if (type == typeof(DateTime)) return reader.GetDateTime(i);
		if (type == typeof(byte[])) return reader.GetFieldValue<byte[]>(i);
		throw new NotSupportedException("A column of the type " + type.Name + " is not copied yet.");
	}

	/// <summary>An identifier in double quotes — they are the same in PostgreSQL and SQLite.</summary>
	private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

	private sealed record Column(string Name, Type Type);
}
