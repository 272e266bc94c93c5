/*
 * Holds four leaderboards in memory (daily, weekly, seasonly and all-time) and saves them to one
 * file only at startup and shutdown. If the file exists, Awake reads the boards back in that fixed
 * order; otherwise all four start empty. OnDestroy rewrites the whole file in the same order.
 * AddRatting gives every positive rating to all four boards at once. Read and Write use the shared
 * DatabaseFile stream, which is open only inside the load and save steps.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public class LeaderboardsDatabase : MonoBehaviour
{
    public static FileStream DatabaseFile { get; private set; }

    public static Leaderboard DailyLeaderboard { get; private set; }
    public static Leaderboard WeeklyLeaderboard { get; private set; }
    public static Leaderboard SeasonlyLeaderboard { get; private set; }
    public static Leaderboard AllTimeLeaderboard { get; private set; }

    private void Awake()
    {
        if (File.Exists("LeaderboardsDatabase.mdl"))
        {
            DatabaseFile = new FileStream("LeaderboardsDatabase.mdl", FileMode.Open);
            
            // Loading.
            long l = 0;
            {
                // Each ReadLeaderboard returns the offset just past its board, which becomes the
                // start of the next, so the four must be read in the order they were written.
                l = ReadLeaderboard(l, out Leaderboard leaderboard);
                DailyLeaderboard = leaderboard;
            }
            {
                l = ReadLeaderboard(l, out Leaderboard leaderboard);
                WeeklyLeaderboard = leaderboard;
            }
            {
                l = ReadLeaderboard(l, out Leaderboard leaderboard);
                SeasonlyLeaderboard = leaderboard;
            }
            {
                l = ReadLeaderboard(l, out Leaderboard leaderboard);
                AllTimeLeaderboard = leaderboard;
            }

            DatabaseFile.Close();
        }
        else
        {
            // Default
            DailyLeaderboard = new Leaderboard();
            WeeklyLeaderboard = new Leaderboard();
            SeasonlyLeaderboard = new Leaderboard();
            AllTimeLeaderboard = new Leaderboard();
        }
    }

    public static void AddRatting(long userid, int value)
    {
        if (value <= 0) return;

        DailyLeaderboard.AddRatting(userid, value);
        WeeklyLeaderboard.AddRatting(userid, value);
        SeasonlyLeaderboard.AddRatting(userid, value);
        AllTimeLeaderboard.AddRatting(userid, value);
    }

    private void OnDestroy()
    {
        // FileMode.Create truncates any existing file, so the full state is written out fresh.
        DatabaseFile = new FileStream("LeaderboardsDatabase.mdl", FileMode.Create);

        // Saving
        long l = 0;
        l = WriteLeaderboard(l, DailyLeaderboard);
        l = WriteLeaderboard(l, WeeklyLeaderboard);
        l = WriteLeaderboard(l, SeasonlyLeaderboard);
        l = WriteLeaderboard(l, AllTimeLeaderboard);

        DatabaseFile.Close();
    }

    /// <summary>
    /// Each board is written as a 4-byte int count followed by 12 bytes per node (an 8-byte user ID
    /// and a 4-byte rating), in the board's highest-first enumeration order. For example, 2 users
    /// take 4 + 24 = 28 bytes.
    /// </summary>
    public static long WriteLeaderboard(long offset, Leaderboard leaderboard)
    {
        // Write leaderboard length.
        Write(BitConverter.GetBytes(leaderboard.Count), offset);
        offset += 4;

        // Write nodes.
        foreach (Leaderboard.Node node in leaderboard)
        {
            Write(BitConverter.GetBytes(node.UserID), offset);
            offset += 8;
            Write(BitConverter.GetBytes(node.ratting), offset);
            offset += 4;
        }

        return offset;
    }

    public static long ReadLeaderboard(long offset, out Leaderboard leaderboard)
    {
        leaderboard = new Leaderboard();

        // Length.
        int length = BitConverter.ToInt32(Read(offset, 4), 0);
        offset += 4;

        // Nodes.
        for (int i = 0; i < length; i++)
        {
            long userID = BitConverter.ToInt64(Read(offset, 8), 0);
            offset += 8;
            int ratting = BitConverter.ToInt32(Read(offset, 4), 0);
            offset += 4;

            // Nodes are rebuilt through AddRatting, which adds each stored total to a fresh 0 and
            // re-sorts, so the rating order is rebuilt rather than read from the file.
            leaderboard.AddRatting(userID, ratting);
        }

        return offset;
    }

    public static void Write(byte[] buffer, long offset)
    {
        DatabaseFile.Seek(offset, SeekOrigin.Begin);
        DatabaseFile.Write(buffer, 0, buffer.Length);
    }

    public static byte[] Read(long offset, int count)
    {
        byte[] bytes = new byte[count];

        DatabaseFile.Seek(offset, SeekOrigin.Begin);
        DatabaseFile.Read(bytes, 0, count);

        return bytes;
    }
}
