/*
 * Test helpers: a small MessagePack reader that turns a MsgPackWriter body back into dictionaries,
 * a throwaway storage folder wired into a PluginManager, and a poller for results that background
 * stores hand out later. Map reads one value from the start of the writer's buffer and asserts
 * that it used exactly Length bytes. The typed accessors then pull fields out by integer key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DorriVio.Mapping;
using DorriVio.Net;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

namespace DorriVio.Tests;

/// <summary>Just enough MsgPack decoding for the plugin's packets: maps become
/// Dictionary&lt;long, object&gt;, arrays object[], integers long, float32 float.</summary>
internal static class MsgPack
{
    /// <summary>
    /// Fails the test instead of returning when the body is empty, is not a single map, or leaves
    /// bytes unread.
    /// </summary>
    public static Dictionary<long, object> Map(MsgPackWriter w)
    {
        Assert.True(w.Length > 0, "empty packet body");
        int p = 0;
        object v = Read(w.Buffer, ref p);
        // The whole body is one value: a wrong map count would stop short or run past it.
        Assert.Equal(w.Length, p);
        return Assert.IsType<Dictionary<long, object>>(v);
    }

    /// <summary>
    /// Reads one value at p and leaves p just past it. Containers recurse, so a nested map consumes
    /// all of its entries before control returns. Any tag not listed below throws, naming the byte
    /// and its offset.
    /// </summary>
    private static object Read(byte[] b, ref int p)
    {
        byte t = b[p++];
        if (t <= 0x7F) return (long)t;
        // Negative fixint: 0xFF casts through sbyte to -1.
        if (t >= 0xE0) return (long)(sbyte)t;
        // Fixmap and fixarray keep the entry count in the low nibble, so 0x80 is an empty map and
        // 0x93 is an array of three.
        if ((t & 0xF0) == 0x80) return ReadMap(b, ref p, t & 0x0F);
        if ((t & 0xF0) == 0x90) return ReadArray(b, ref p, t & 0x0F);
        // Fixstr keeps the byte length in the low five bits.
        if ((t & 0xE0) == 0xA0) return ReadString(b, ref p, t & 0x1F);
        switch (t)
        {
            case 0xC0: return null;
            case 0xC2: return false;
            case 0xC3: return true;
            // The four big-endian bytes are read as an integer and their bit pattern is
            // reinterpreted as a float. GetBytes and ToSingle use the same byte order, so the bits
            // pass through unchanged.
            case 0xCA: return BitConverter.ToSingle(BitConverter.GetBytes((uint)BigEndian(b, ref p, 4)), 0);
            case 0xCC: return (long)BigEndian(b, ref p, 1);
            case 0xCD: return (long)BigEndian(b, ref p, 2);
            case 0xCE: return (long)BigEndian(b, ref p, 4);
            // Signed widths first truncate the unsigned value to their own size, so D0 FF gives
            // -1, not 255.
            case 0xD0: return (long)(sbyte)BigEndian(b, ref p, 1);
            case 0xD1: return (long)(short)BigEndian(b, ref p, 2);
            case 0xD2: return (long)(int)BigEndian(b, ref p, 4);
            case 0xD3: return (long)BigEndian(b, ref p, 8);
            case 0xD9: return ReadString(b, ref p, (int)BigEndian(b, ref p, 1));
            case 0xDA: return ReadString(b, ref p, (int)BigEndian(b, ref p, 2));
            case 0xDC: return ReadArray(b, ref p, (int)BigEndian(b, ref p, 2));
            case 0xDE: return ReadMap(b, ref p, (int)BigEndian(b, ref p, 2));
        }
        throw new InvalidDataException("unexpected MsgPack byte 0x" + t.ToString("X2") + " at " + (p - 1));
    }

    /// <summary>
    /// Builds an unsigned value from n bytes, most significant first: bytes 01 2C with n = 2 give
    /// 0x012C = 300.
    /// </summary>
    private static ulong BigEndian(byte[] b, ref int p, int n)
    {
        ulong v = 0;
        for (int i = 0; i < n; i++) v = (v << 8) | b[p++];
        return v;
    }

    private static string ReadString(byte[] b, ref int p, int n)
    {
        // The bytes are decoded as UTF-8, so n counts bytes, not characters.
        string s = System.Text.Encoding.UTF8.GetString(b, p, n);
        p += n;
        return s;
    }

    private static object[] ReadArray(byte[] b, ref int p, int n)
    {
        var a = new object[n];
        for (int i = 0; i < n; i++) a[i] = Read(b, ref p);
        return a;
    }

    private static Dictionary<long, object> ReadMap(byte[] b, ref int p, int n)
    {
        var m = new Dictionary<long, object>();
        for (int i = 0; i < n; i++)
        {
            // Keys must decode as integers; a string key fails the cast.
            long key = (long)Read(b, ref p);
            // Without this check, a duplicate key would silently overwrite the first value.
            Assert.False(m.ContainsKey(key), "duplicate key " + key);
            m[key] = Read(b, ref p);
        }
        return m;
    }

    /// <summary>
    /// Each accessor throws KeyNotFoundException for a missing key and fails the assertion when the
    /// value has another type. Int expects long because every integer width decodes to long.
    /// </summary>
    public static long Int(this Dictionary<long, object> m, long key) => Assert.IsType<long>(m[key]);
    public static float Float(this Dictionary<long, object> m, long key) => Assert.IsType<float>(m[key]);
    public static string Str(this Dictionary<long, object> m, long key) => Assert.IsType<string>(m[key]);
    public static bool Bool(this Dictionary<long, object> m, long key) => Assert.IsType<bool>(m[key]);
    public static Dictionary<long, object> Sub(this Dictionary<long, object> m, long key) => Assert.IsType<Dictionary<long, object>>(m[key]);
    public static object[] Arr(this Dictionary<long, object> m, long key) => Assert.IsType<object[]>(m[key]);
}

/// <summary>A temp folder as the stand-in's storage root, removed on Dispose.</summary>
internal sealed class TempStorage : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps tests from sharing a folder.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "dorrivio-test-" + Guid.NewGuid().ToString("N"));
    public readonly PluginManager Pm;

    public TempStorage()
    {
        Directory.CreateDirectory(Root);
        // Paths the code under test builds from this PluginManager land inside Root, which is
        // where the tests look for the files.
        Pm = new PluginManager { StorageRoot = Root };
    }

    public void Dispose()
    {
        // Cleanup failures are swallowed, so a file still held open does not fail an otherwise
        // passing test.
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

internal static class Support
{
    /// <summary>Polls a background store until it hands out a result (5 s at most).</summary>
    public static T WaitFor<T>(Func<T> poll) where T : class
    {
        // Checks every 2 ms. The class constraint lets null mean "not yet", so the first non-null
        // value ends the wait, and a result that never comes throws after 5 s.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 5000)
        {
            T r = poll();
            if (r != null) return r;
            Thread.Sleep(2);
        }
        throw new TimeoutException("background result did not arrive");
    }

    /// <summary>
    /// Describes a running game with the given name, carrying nd as its new data.
    /// </summary>
    public static GameData Game(string name, StatusDataBase nd) =>
        new GameData { GameName = name, GameRunning = true, NewData = nd };
}
