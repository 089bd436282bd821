/*
 * Starts a Serilog bootstrap logger, makes sure the settings directory exists, opens a
 * SQLite-backed store of device names, starts the shared DeviceManager, then runs a generic host
 * that can run as a Windows service and serves a server-side Blazor app; DeviceManager.Stop runs
 * once Run returns. DeviceNames presents the SQLite devices table as an IDictionary<long, string>
 * with no in-memory copy, so every read runs a query; Add, Clear and both Remove overloads raise
 * NamesChanged after writing. Enumeration is handed to DeviceNamesEnumerator, which takes
 * ownership of its command. Startup registers MudBlazor, Razor Pages and Blazor, and can overlay
 * static files from a wwwroot.zip archive.
 */
using Lexical.FileProvider;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using MudBlazor.Services;
using LANRAVEL.Core;
using Serilog;
using Serilog.Extensions.Hosting;
using System.CodeDom;
using System.Collections;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace LANRAVEL.App
{
    /// <summary>
    /// Holds one open connection for its whole lifetime and caches nothing, so each member reflects
    /// the table's current contents.
    /// </summary>
    internal class DeviceNames : IDictionary<long, string>, IDisposable
    {
        private readonly SqliteConnection connection;

        public event EventHandler? NamesChanged;

        public DeviceNames(string connectionString)
        {
            // The connection stays open until Dispose, and the table is created on first use so
            // every later query can assume it exists.
            this.connection = new SqliteConnection(connectionString);
            this.connection.Open();

            using (var command = this.connection.CreateCommand())
            {
                command.CommandText =
                    @"
CREATE TABLE IF NOT EXISTS devices(
  id INTEGER PRIMARY KEY,
  name TEXT
);
";
                command.ExecuteNonQuery();
            }
        }

        public string? this[long key]
        {
            get
            {
                // Unlike Dictionary, a missing key does not throw: TryGetValue leaves value null,
                // so the getter returns null.
                this.TryGetValue(key, out var value);
                return value;
            }

            set
            {
                // Setting a blank value deletes the entry instead of storing it; for example,
                // this[5] = " " removes device 5, while this[5] = "Lobby" inserts or overwrites
                // it.
                if (string.IsNullOrWhiteSpace(value))
                {
                    this.Remove(key);
                }
                else
                {
                    this.Add(key, value);
                }
            }
        }

        public ICollection<long> Keys
        {
            get
            {
                using var command = this.connection.CreateCommand();
                command.CommandText = "SELECT id FROM devices";

                using var reader = command.ExecuteReader();
                // An empty table yields an empty array; otherwise a new list is filled, so the
                // result is a snapshot that later writes do not change.
                if (!reader.HasRows)
                {
                    return Array.Empty<long>();
                }

                var ids = new List<long>();
                while (reader.Read())
                {
                    ids.Add(reader.GetInt64(0));
                }

                return ids;
            }
        }

        public ICollection<string> Values
        {
            get
            {
                using var command = this.connection.CreateCommand();
                command.CommandText = "SELECT name FROM devices";

                using var reader = command.ExecuteReader();
                // Same snapshot behaviour as Keys.
                if (!reader.HasRows)
                {
                    return Array.Empty<string>();
                }

                var names = new List<string>();
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }

                return names;
            }
        }

        public int Count
        {
            get
            {
                using var command = this.connection.CreateCommand();
                command.CommandText = "SELECT count(*) FROM devices";
                // SQLite returns count(*) as a 64-bit integer, so it is unboxed as long? and then
                // narrowed to int; a null scalar becomes 0.
                return (int?)(long?)command.ExecuteScalar() ?? 0;
            }
        }

        public bool IsReadOnly => false;

        /// <summary>
        /// Behaves as an upsert rather than Dictionary.Add: adding an id that already exists
        /// replaces its name instead of throwing. Listeners are notified only after the write
        /// succeeds.
        /// </summary>
        public void Add(long key, string value)
        {
            using var command = this.connection.CreateCommand();
            command.CommandText =
                @"
INSERT INTO devices VALUES($id, $name)
ON CONFLICT(id) DO UPDATE SET name=excluded.name;
";
            command.Parameters.AddWithValue("$id", key);
            command.Parameters.AddWithValue("$name", value);
            command.ExecuteNonQuery();

            this.NamesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Add(KeyValuePair<long, string> item)
        {
            // Routes through the upsert, so pair adds also raise NamesChanged.
            this.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            using var command = this.connection.CreateCommand();
            command.CommandText = "DELETE FROM devices";
            command.ExecuteNonQuery();

            // Raised even when the table was already empty.
            this.NamesChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool Contains(KeyValuePair<long, string> item)
        {
            using var command = this.connection.CreateCommand();
            // Matches only when both the id and the name are equal, as
            // ICollection<KeyValuePair>.Contains requires.
            command.CommandText = "SELECT count(*) > 0 FROM devices WHERE id=$id AND name=$name";
            command.Parameters.AddWithValue("$id", item.Key);
            command.Parameters.AddWithValue("$name", item.Value);

            // SQLite evaluates the comparison as integer 0 or 1, read here as a long; a null
            // scalar compares false.
            return (long?)command.ExecuteScalar() > 0;
        }

        public bool ContainsKey(long key)
        {
            using var command = this.connection.CreateCommand();
            command.CommandText = "SELECT count(*) > 0 FROM devices WHERE id=$id";
            command.Parameters.AddWithValue("$id", key);

            return (long?)command.ExecuteScalar() > 0;
        }

        public void CopyTo(KeyValuePair<long, string>[] array, int arrayIndex)
        {
            using var command = this.connection.CreateCommand();
            command.CommandText = "SELECT id, name FROM devices";

            using var reader = command.ExecuteReader();
            while(reader.Read())
            {
                // The bound is checked per row, so rows copied before the array runs out stay
                // written when the exception is thrown.
                if(arrayIndex >= array.Length)
                {
                    throw new ArgumentException("Array is not long enough to contain the collection");
                }

                array[arrayIndex++] =  new KeyValuePair<long, string>(reader.GetInt64(0), reader.GetString(1));
            }
        }

        public IEnumerator<KeyValuePair<long, string>> GetEnumerator()
        {
            // Not disposed here, because the enumerator owns the command and disposes it in its
            // own Dispose.
            var command = this.connection.CreateCommand();
            command.CommandText = "SELECT id, name FROM devices";
            return new DeviceNamesEnumerator(command);
        }

        public bool Remove(long key)
        {
            using var command = this.connection.CreateCommand();
            command.CommandText = "DELETE FROM devices WHERE id=$id";
            command.Parameters.AddWithValue("$id", key);

            var result = command.ExecuteNonQuery() > 0;
            // NamesChanged fires whether or not a row was actually deleted; the return value tells
            // which.
            this.NamesChanged?.Invoke(this, EventArgs.Empty);
            return result;
        }

        public bool Remove(KeyValuePair<long, string> item)
        {
            using var command = this.connection.CreateCommand();
            command.CommandText = "DELETE FROM devices WHERE id=$id AND name=$name";
            command.Parameters.AddWithValue("$id", item.Key);
            command.Parameters.AddWithValue("$name", item.Value);

            var result = command.ExecuteNonQuery() > 0;
            this.NamesChanged?.Invoke(this, EventArgs.Empty);
            return result;
        }

        public bool TryGetValue(long key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out string value)
        {
            using var command = this.connection.CreateCommand();
            command.CommandText = "SELECT name FROM devices WHERE id=$id";
            command.Parameters.AddWithValue("$id", key);

            // ExecuteScalar returns null when no row matches, which is what makes the result
            // false.
            var returned = command.ExecuteScalar();
            value = (string?)returned;

            return returned != null;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #region IDisposable

        private bool disposedValue;

        /// <summary>
        /// disposedValue makes repeated Dispose calls harmless; the connection is closed only on
        /// the first one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.connection?.Dispose();
                }

                this.disposedValue = true;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable
    }

    /// <summary>
    /// Streams rows straight from a SqliteDataReader instead of buffering them.
    /// </summary>
    internal class DeviceNamesEnumerator : IEnumerator<KeyValuePair<long, string>>
    {
        private readonly SqliteCommand command;
        private SqliteDataReader? reader;

        /// <summary>
        /// The command is not executed until the first MoveNext, so the query reflects the table at
        /// the moment iteration starts.
        /// </summary>
        internal DeviceNamesEnumerator(SqliteCommand command)
        {
            this.command = command;
        }

        public KeyValuePair<long, string> Current
        {
            get
            {
                // Only valid after MoveNext has returned true, because it reads the reader's
                // current row.
                return new KeyValuePair<long, string>(
                    this.reader!.GetInt64(0),
                    this.reader!.GetString(1));
            }
        }

        object IEnumerator.Current => this.Current;

        public bool MoveNext()
        {
            // The reader is created lazily on the first call and reused afterwards.
            this.reader ??= this.command.ExecuteReader();
            var result = this.reader.Read();
            return result;
        }

        public void Reset()
        {
            // With the reader cleared, the next MoveNext executes the command again and picks up
            // any changes made since.
            this.reader?.Dispose();
            this.reader = default;
        }

        #region IDisposable

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // The reader is disposed before the command that produced it.
                    this.reader?.Dispose();
                    this.command?.Dispose();
                }

                this.disposedValue = true;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable
    }

    internal static class LoggerConfigurationExtensions
    {
        internal static LoggerConfiguration WithAppDefaults(this LoggerConfiguration configuration)
        {
            // Console and Debug share one text template. The file sink writes compact JSON on a
            // background thread to log.json in the settings directory, rolling daily with a 1 GiB
            // size limit per file. The same setup serves both the bootstrap logger and the host
            // logger.
            return configuration
                .Enrich.WithThreadId()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Async(a => a.File(
                    new Serilog.Formatting.Compact.CompactJsonFormatter(),
                    Path.Combine(Program.SettingsDirectory, "log.json"),
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day));
        }
    }

    internal static class EmbeddedFilesConfigurationExtensions
    {
        /// <summary>
        /// Reads files embedded in the Program assembly's manifest, so the default settings ship
        /// inside the executable.
        /// </summary>
        private static readonly ManifestEmbeddedFileProvider embeddedFiles = new(typeof(Program).Assembly);

        internal static IConfigurationBuilder AddEmbeddedJsonFile(this IConfigurationBuilder builder,
            string path, bool optional = false)
        {
            // reloadOnChange is passed as false because embedded files cannot change while the
            // process runs.
            return builder.AddJsonFile(embeddedFiles, path, optional, false);
        }
    }

    public class Program
    {
        /// <summary>
        /// Under a Windows service this is a folder under the machine-wide application data
        /// directory; otherwise it is a "settings" folder beside the installed binaries.
        /// </summary>
        internal static string SettingsDirectory { get; }
            = WindowsServiceHelpers.IsWindowsService()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Orion Encoder Manager")
                : Path.Combine(AppContext.BaseDirectory, "settings");

        /// <summary>
        /// Created when Program is first used and shared by the whole process.
        /// </summary>
        internal static DeviceManager DeviceManager { get; } = new();

        /// <summary>
        /// Stays null until Main opens the database, so code that runs earlier must expect null.
        /// </summary>
        internal static DeviceNames? DeviceNames { get; private set; }

        public static void Main(string[] args)
        {
            // Logs startup before the host exists; the UseSerilog call in CreateHostBuilder later
            // configures the host's logger.
            Log.Logger = new LoggerConfiguration()
                .WithAppDefaults()
                .CreateBootstrapLogger();

            Log.Information("Starting version {Version}", typeof(Program).Assembly.GetName().Version);
            Log.Information("Installation directory is {BaseDirectory}", AppContext.BaseDirectory);
            Log.Information("Settings directory is {SettingsDirectory}", SettingsDirectory);

            try
            {
                // CreateDirectory does nothing if the directory already exists.
                var settingsDir = Directory.CreateDirectory(SettingsDirectory);
                if (!settingsDir.Exists)
                {
                    // Logged as fatal but not thrown, so startup carries on.
                    Log.Fatal("Could not create settings directory {Directory}", settingsDir);
                }

                // settings.db sits in the settings directory created just above.
                DeviceNames = new DeviceNames($"Data Source={Path.Combine(SettingsDirectory, "settings.db")}");

                // DeviceManager runs for as long as the host does; Run blocks until the host shuts
                // down.
                DeviceManager.Start();
                CreateHostBuilder(args).Build().Run();
                DeviceManager.Stop();
            }
            catch (Exception ex)
            {
                // Stops in an attached debugger so the failure can be inspected before it is
                // logged.
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                Log.Fatal(ex, "Unhandled exception at top level; shutting down");
            }
            finally
            {
                // Flushes the async file sink so the last entries, including a fatal error, reach
                // disk.
                Log.CloseAndFlush();
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    // Clearing the default sources leaves only the chain below. Later sources
                    // override earlier ones: embedded JSON, then the environment-specific JSON,
                    // then INI files on disk that reload when edited, then environment variables,
                    // then the command line.
                    config.Sources.Clear();
                    var env = hostingContext.HostingEnvironment.EnvironmentName;

                    config.AddEmbeddedJsonFile("appsettings.json")
                        .AddEmbeddedJsonFile($"appsettings.{env}.json", optional: true)
                        .AddIniFile("appsettings.ini", optional: true, reloadOnChange: true)
                        .AddIniFile($"appsettings.{env}.ini", optional: true, reloadOnChange: true)
                        .AddEnvironmentVariables()
                        .AddCommandLine(args);

                })
                .UseWindowsService()
                .UseSerilog((context, services, configuration) => configuration
                    .ReadFrom.Configuration(context.Configuration)
                    .ReadFrom.Services(services)
                    .WithAppDefaults())
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Startup supplies the service registrations and the request pipeline.
                    webBuilder.UseStartup<Startup>();
                });
    }

    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Registers MudBlazor's component services alongside Razor Pages and the Blazor Server
            // runtime.
            services.AddMudServices();
            services.AddRazorPages();
            services.AddServerSideBlazor();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside Development, errors are re-executed against the /Error page.
                app.UseExceptionHandler("/Error");
            }

            // The archive is looked up in the content root, not in the web root.
            var wwwRootZip = env.ContentRootFileProvider.GetFileInfo("wwwroot.zip");
            if (wwwRootZip.Exists)
            {
                try
                {
                    var wwwrootProvider = new ZipFileProvider(wwwRootZip.CreateReadStream(), null, null, null);
                    // The existing web root comes first, so a file on disk wins over one with the
                    // same path inside the zip.
                    env.WebRootFileProvider = new CompositeFileProvider(env.WebRootFileProvider, wwwrootProvider);
                }
                catch (Exception ex)
                {
                    // A bad archive is only logged, and the app serves files from the plain web
                    // root.
                    Log.Information(ex, "Could not add wwwroot.zip as a file provider; continuing without");
                }
            }

            // Registered after the web root provider is replaced, so static files are also served
            // from the zip.
            app.UseStaticFiles();

            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapBlazorHub();
                // Any route not matched by the Blazor hub is served the _Host page, which hosts
                // the Blazor app.
                endpoints.MapFallbackToPage("/_Host");
            });
        }
    }
}
