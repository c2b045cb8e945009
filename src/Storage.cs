/*
 * Keeps what the plugin remembers in plain text files in one folder, made when first written: a
 * file per password key and one for the last session. A read or write that throws is reported to
 * the failure callback with the operation in words, and the call then returns null or does nothing.
 */
using System;
using System.Globalization;
using System.IO;

namespace DalveFen;

internal sealed class Storage
{
    private readonly string folder;
    private readonly Action<string, Exception> failed;

    internal Storage(string folder, Action<string, Exception> failed)
    {
        this.folder = folder;
        this.failed = failed;
    }

    private string SessionFile => Path.Combine(folder, "last-session.txt");

    internal string LoadPassword(string key) => Read("read a stored password", PasswordFile(key), File.ReadAllText);

    internal void SavePassword(string key, string password) => Write("store a password", () => File.WriteAllText(PasswordFile(key), password));

    internal void ForgetPassword(string key) => Write("forget a password", () => File.Delete(PasswordFile(key)));

    internal void SaveSession(LastSession session) => Write("store the last session", () => File.WriteAllLines(SessionFile, new[]
    {
        session.Character, Text(session.CharacterId), session.WorldName, Text(session.WorldId),
        Text((int)session.Server.Kind), session.Server.Host, Text(session.Server.Port)
    }));

    internal LastSession LoadSession() => Read("read the last session", SessionFile, path =>
    {
        string[] lines = File.ReadAllLines(path);
        return new LastSession(lines[0], long.Parse(lines[1], CultureInfo.InvariantCulture), lines[2], long.Parse(lines[3], CultureInfo.InvariantCulture),
            new ServerTarget((char)int.Parse(lines[4], CultureInfo.InvariantCulture), lines[5], ushort.Parse(lines[6], CultureInfo.InvariantCulture)));
    });

    /// <summary>
    /// The key is escaped into a file name, since keys hold slashes and host names.
    /// </summary>
    private string PasswordFile(string key) => Path.Combine(folder, Uri.EscapeDataString(key) + ".password");

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);

    private T Read<T>(string operation, string path, Func<string, T> read) where T : class
    {
        try
        {
            return File.Exists(path) ? read(path) : null;
        }
        catch (Exception ex)
        {
            failed(operation, ex);
            return null;
        }
    }

    private void Write(string operation, Action write)
    {
        try
        {
            Directory.CreateDirectory(folder);
            write();
        }
        catch (Exception ex)
        {
            failed(operation, ex);
        }
    }
}
