/*
 * Checks LeaderboardBuilder end to end: opponents or hand-built CarInput rows go in,
 * LeaderboardPacket and RosterPacket come out, and most assertions read them back after MsgPack
 * serialization as maps keyed by integer field numbers. The first test runs
 * GameDataMapper.BuildCarInputs on a StatusDataBase before building, so mapping and building are
 * checked together; the other two feed CarInput directly. Class order, naming and colour, row
 * order, gaps, name and model cuts and the roster's change reporting are each pinned with worked
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorriVio.Mapping;
using DorriVio.Net;
using DorriVio.Packets;
using GameReaderCommon;
using Xunit;
using static DorriVio.Tests.Support;

namespace DorriVio.Tests;

public class LeaderboardTests
{
    /// <summary>
    /// Builds a connected opponent on lap 11 whose class id is the lower-cased class name and whose
    /// name falls back to its id; gapLeaderS is in seconds and bestMs in milliseconds.
    /// </summary>
    private static Opponent Car(string id, string number, string cls, int pos, double tp, double? gapLeaderS, int bestMs,
        string name = null, string shortName = null, string model = null, bool player = false)
        => new Opponent
        {
            Id = id, CarNumber = number, CarClass = cls, CarClassID = cls.ToLowerInvariant(), Position = pos,
            CurrentLap = 11, TrackPositionPercent = tp, GaptoLeader = gapLeaderS,
            BestLapTime = TimeSpan.FromMilliseconds(bestMs), Name = name ?? id, ShortName = shortName,
            CarModelExtraInfo = model, IsPlayer = player, IsConnected = true,
        };

    /// <summary>
    /// Runs a packet's Serialize into a fresh writer and turns the result into a map with
    /// MsgPack.Map, so assertions check the packets in their serialized form.
    /// </summary>
    private static Dictionary<long, object> Serialize(Action<MsgPackWriter> serialize)
    {
        var w = new MsgPackWriter();
        serialize(w);
        return MsgPack.Map(w);
    }

    // Job: leaderboard and roster over two classes.
    [Fact]
    public void LeaderboardAndRoster_TwoClasses_PositionsGapsAndNames()
    {
        // The player is fifth overall and, behind #3, second of the two GT3 cars; its 31 s leader
        // gap is what yields the 16 s class gap asserted below (31 − 15).
        var player = Car("p5", "77", "GT3", 5, 0.50, 31.0, 101000, "Grace Hopper", model: "Ferrari 296 GT3", player: true);
        var nd = new StatusDataBase
        {
            Position = 5,
            Opponents = new List<Opponent>
            {
                Car("p3", "3", "GT3", 3, 0.70, 15.0, 100500, "Karl Benz", "K. Benz", "Mercedes-AMG GT3 Evo"),
                Car("p1", "1", "LMP2", 1, 0.90, null, 95000, "Alain Prost", model: "Oreca 07 Gibson"),
                player,
                Car("p4", "4", "LMP2", 4, 0.60, 22.0, 96000, "Niki Lauda", model: "Ligier JS P217"),
                Car("p2", "2", "LMP2", 2, 0.85, 5.0, 95500, "Ayrton Senna", model: "Oreca 07 Gibson"),
            },
        };
        // Opponents[0] is #3 (GT3) and Opponents[1] is #1 (LMP2); the assertions show "#00ff00"
        // coming out upper-cased and "0x800000ff" coming out as "#0000FF", its leading byte
        // dropped.
        nd.Opponents[0].CarClassColor = "#00ff00";
        nd.Opponents[1].CarClassColor = "0x800000ff";
        var cars = new CarInput[64];
        int n = GameDataMapper.BuildCarInputs(nd, cars);
        var builder = new LeaderboardBuilder();
        var board = new LeaderboardPacket();
        builder.BuildLeaderboard(cars, n, board, 1000);
        var lb = Serialize(w => board.Serialize(w, 7));

        // Classes: the faster LMP2 first.
        var classes = lb.Arr(1).Cast<Dictionary<long, object>>().ToArray();
        Assert.Equal(2, classes.Length);
        // LMP2's best lap of 95 s beats GT3's 100.5 s, so LMP2 comes first; the third value
        // matches each class's car count, three and two.
        Assert.Equal(new object[] { "LMP2", "#0000FF", 3L }, new object[] { classes[0].Str(2), classes[0].Str(3), classes[0].Int(4) });
        Assert.Equal(new object[] { "GT3", "#00FF00", 2L }, new object[] { classes[1].Str(2), classes[1].Str(3), classes[1].Int(4) });
        long lmp2 = classes[0].Int(1), gt3 = classes[1].Int(1);

        var rows = lb.Arr(2).Cast<Dictionary<long, object>>().ToArray();
        // Rows go by class, then by position within it: LMP2 #1, #2, #4, then GT3 #3 and the
        // player #77; key 21 carries the overall position and key 22 the position within the
        // class.
        Assert.Equal(new[] { "1", "2", "4", "3", "77" }, rows.Select(r => r.Str(2)));
        Assert.Equal(new[] { 1L, 2L, 4L, 3L, 5L }, rows.Select(r => r.Int(21)));
        Assert.Equal(new[] { 1L, 2L, 3L, 1L, 2L }, rows.Select(r => r.Int(22)));
        Assert.Equal(new[] { lmp2, lmp2, lmp2, gt3, gt3 }, rows.Select(r => r.Int(3)));
        // Leader gaps of 5, 22, 15 and 31 seconds come out in milliseconds.
        Assert.Equal(new[] { 5000L, 22000L, 15000L, 31000L }, rows.Skip(1).Select(r => r.Int(25)));
        Assert.False(rows[0].ContainsKey(25));            // the leader has no gap to itself
        // Class gap and interval: within the class, from the leader gaps.
        Assert.Equal(5000L, rows[1].Int(15));
        Assert.Equal(22000L, rows[2].Int(15));
        // Interval to the car ahead in class: #4's 22 s minus #2's 5 s gives 17000 ms, while its
        // class gap is the full 22 s because the LMP2 leader has no gap.
        Assert.Equal(17000L, rows[2].Int(16));
        Assert.False(rows[3].ContainsKey(15));            // GT3's class leader
        Assert.Equal(16000L, rows[4].Int(15));
        // Both values are 31 − 15 = 16 s because #3 is the player's class leader and also the car
        // directly ahead in class; key 20 is set in the player's row.
        Assert.Equal(16000L, rows[4].Int(16));
        Assert.True(rows[4].Bool(20));
        Assert.Equal(rows[3].Int(1), lb.Int(3));          // ahead of the player: #3, nobody behind
        Assert.False(lb.ContainsKey(4));
        Assert.Equal(2, builder.PlayerPosClass);          // what telemetry sends as pos_class / cars_class
        Assert.Equal(2, builder.PlayerClassCarCount);

        var roster = new RosterPacket();
        Assert.True(builder.BuildRoster(cars, n, roster));
        var entries = Serialize(w => roster.Serialize(w, 8)).Arr(2).Cast<Dictionary<long, object>>()
            .ToDictionary(e => e.Str(2));
        Assert.Equal(5, entries.Count);
        Assert.Equal("K. Benz", entries["3"].Str(4));     // the short name wins over the name
        // Key 6 holds the first three letters of the model, upper-cased: "Mercedes…" gives "MER",
        // "Ferrari…" "FER" and "Ligier…" "LIG".
        Assert.Equal("MER", entries["3"].Str(6));
        Assert.Equal("Mercedes-AMG GT3 Evo", entries["3"].Str(7));
        Assert.Equal("Grace Hopper", entries["77"].Str(4));
        Assert.Equal("FER", entries["77"].Str(6));
        Assert.Equal("LIG", entries["4"].Str(6));
        Assert.Equal(gt3, entries["77"].Int(3));
        // Roster and leaderboard agree on each car's idx.
        foreach (var r in rows) Assert.Equal(r.Int(1), entries[r.Str(2)].Int(1));
    }

    /// <summary>
    /// CarNumber copies the id, CarClassRaw falls back to the class key and every car is on lap 5,
    /// so only class, position, best lap and colour vary between rows.
    /// </summary>
    private static CarInput Input(string id, string classKey, int pos, int? bestMs, string classRaw = null,
        string color = null, string model = null, bool connected = true, bool player = false)
        => new CarInput
        {
            Id = id, CarNumber = id, ClassKey = classKey, CarClassRaw = classRaw ?? classKey, ClassColorRaw = color,
            Position = pos, Laps = 5, BestMs = bestMs, CarModel = model, IsConnected = connected, IsPlayer = player,
        };

    [Fact]
    public void ClassTable_OrderNameColourAndANinthClassDropped()
    {
        // Nine cars, each in a class of its own; the class left out is I, last in input order even
        // though its 90 s best lap is the fastest, and C has no best lap at all.
        var cars = new[]
        {
            Input("a", "A", 1, 99000, color: "0x80ff0000"),
            Input("b", "B", 2, 92000, classRaw: "None", model: "Dallara P217 LMP2"),
            Input("c", "C", 3, null, classRaw: "A very long class name"),
            Input("d", "D", 4, 95000), Input("e", "E", 5, 96000), Input("f", "F", 6, 97000),
            Input("g", "G", 7, 98000), Input("h", "H", 8, 98500), Input("i", "I", 9, 90000),
        };
        var builder = new LeaderboardBuilder();
        var board = new LeaderboardPacket();
        builder.BuildLeaderboard(cars, cars.Length, board, 0);

        Assert.Equal(8, board.ClassCount);                // the ninth class gets no id
        Assert.Equal(8, board.EntryCount);
        Assert.DoesNotContain(board.Entries.Take(board.EntryCount), e => e.CarNumber == "i");
        var names = board.Classes.Take(board.ClassCount).Select(c => c.Name).ToArray();
        // Fastest best lap first, a class without a best lap last.
        Assert.Equal(new[] { "LMP2", "D", "E", "F", "G", "H", "A", "A very long clas" }, names);
        // Classes[6] is A, whose "0x80ff0000" gives "#FF0000" with the leading byte dropped.
        Assert.Equal("#FF0000", board.Classes[6].ColorHint);

        // A colour that does not parse keeps the last good one.
        cars[0].ClassColorRaw = "blue";
        // The same builder instance is reused, so the colour from the previous build is still
        // there to keep.
        builder.BuildLeaderboard(cars, cars.Length, board, 100);
        Assert.Equal("#FF0000", board.Classes.First(c => c.Name == "A").ColorHint);
        var roster = new RosterPacket();
        builder.BuildRoster(cars, cars.Length, roster);
        // The roster also leaves out the ninth class's car, matching the leaderboard's eight
        // entries.
        Assert.Equal(8, roster.EntryCount);
    }

    [Fact]
    public void Roster_NamesAndModelsCut_AndChangeReportedOnlyWhenSomethingChanged()
    {
        // One car with no number, a 28-character driver name and a 49-character model, so every
        // cut applies.
        var cars = new[]
        {
            new CarInput { Id = "x", ClassKey = "*", DriverName = "Maximilian Alexander Schmidt",
                           CarModel = "Mercedes-AMG GT3 Evo 2020 Customer Racing Edition", IsConnected = true },
        };
        var builder = new LeaderboardBuilder();
        var roster = new RosterPacket();
        Assert.True(builder.BuildRoster(cars, 1, roster));
        var e = Serialize(w => roster.Serialize(w, 0)).Arr(2).Cast<Dictionary<long, object>>().Single();
        Assert.Equal("", e.Str(2));                        // no car number: empty string
        // The driver name is cut hard at 16 characters, mid-word.
        Assert.Equal("Maximilian Alexa", e.Str(4));
        Assert.Equal("Mercedes-AMG GT3 Evo 2020", e.Str(7)); // cut at a space within 32
        Assert.Equal("MER", e.Str(6));
        Assert.False(e.ContainsKey(8));

        // Rebuilding with unchanged input returns false.
        Assert.False(builder.BuildRoster(cars, 1, roster));
        cars[0].DriverName = "Jo Siffert";                 // driver swap
        Assert.True(builder.BuildRoster(cars, 1, roster));
        Assert.Equal("Jo Siffert", roster.Entries[0].DriverShort);
        // A rating set through the builder rather than on the CarInput still counts as a change on
        // the next roster build; only the 2345 value is asserted.
        builder.SetCarRating("x", 2345, 4);
        Assert.True(builder.BuildRoster(cars, 1, roster));
        Assert.Equal(2345, roster.Entries[0].IRating);
        // With nothing changed since, the next build reports false again.
        Assert.False(builder.BuildRoster(cars, 1, roster));
    }
}
