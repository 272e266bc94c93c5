/*
 * Stores feedback records in one file that stays open from Awake until OnDestroy, so the static
 * methods work only while this component is alive. The file starts with a 16-byte header: the
 * record count at offset 0 and the next ID to hand out at offset 8. FeedbackData records of 280
 * bytes follow, packed back to back. Lookups binary-search the records by ID, adding appends at
 * the end, and removal shifts later records down to close the gap.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class FeedbacksDatabase : MonoBehaviour
{
    public static FileStream DatabaseFile { get; private set; }

    private void Awake()
    {
        if (File.Exists("FeedbacksDatabase.mdl"))
        {
            DatabaseFile = new FileStream("FeedbacksDatabase.mdl", FileMode.Open);
        }
        else
        {
            DatabaseFile = new FileStream("FeedbacksDatabase.mdl", FileMode.Create);

            // A new file starts with count 0 and a first generated ID of 1.
            Write(BitConverter.GetBytes((long)0), 0);
            Write(BitConverter.GetBytes((long)1), 8);
        }
    }

    private void OnDestroy()
    {
        DatabaseFile.Close();
    }

    /// <summary>
    /// Add new Feedback to database.
    /// </summary>
    /// <param name="feedback"></param>
    public static void AddFeedback(FeedbackData feedback)
    {
        long c = Count;
        // The new record goes right after the last one, at 16 + count × 280, and the count is
        // raised only after it is written.
        Write(feedback.Serialize(), 16 + c * FeedbackData.DataSize);
        Write(BitConverter.GetBytes(c + 1), 0);
    }

    public static void UpdateFeedback(FeedbackData feedback)
    {
        long feedbackLoc = GetFeedbackIndex(feedback.ID);

        if (feedbackLoc != -1)
        {
            Write(feedback.Serialize(), feedbackLoc);
        }
    }

    public static void RemoveFeedback(long id)
    {
        long c = Count;
        long FeedbackIndex = GetFeedbackIndex(id);

        if (FeedbackIndex != -1)
        {
            // last is the offset of the current final record, and each loop step copies the next
            // record down one slot. For example, with 3 records and the first removed, the record
            // at 296 moves to 16 and the one at 576 moves to 296; the file is then cut to 576
            // bytes.
            long last = 16 + (c - 1) * FeedbackData.DataSize;
            for (; FeedbackIndex < last; FeedbackIndex += FeedbackData.DataSize)
            {
                Write(Read(FeedbackIndex + FeedbackData.DataSize, FeedbackData.DataSize), FeedbackIndex);
            }

            DatabaseFile.SetLength(last);

            Write(BitConverter.GetBytes(c - 1), 0);
        }
    }

    /// <summary>
    /// Find Feedback of database and return. 
    /// </summary>
    /// <param name="id"></param>
    /// <returns>Return feedback. return null if not in database.</returns>
    public static FeedbackData FindFeedback(long id)
    {
        long FeedbackIndex = GetFeedbackIndex(id);

        if (FeedbackIndex != -1)
        {
            return FeedbackData.Deserialize(Read(FeedbackIndex, FeedbackData.DataSize));
        }
        
        return null;
    }

    public static FeedbackData GetFeedback(int i)
    {
        // i is a zero-based record position, not an ID.
        return FeedbackData.Deserialize(Read(16 + i * FeedbackData.DataSize, FeedbackData.DataSize));
    }

    /// <summary>
    /// Find Feedback location in database(-1 if not in database) and return.
    /// </summary>
    /// <param name="id"></param>
    public static long GetFeedbackIndex(long id)
    {
        // Finding by BinarySearch.
        long count = Count;
        // The search works only while records are in ascending ID order. Appending keeps that
        // order as long as each added ID is larger than the stored ones, as increasing GenerateID
        // values are. The result is a byte offset, not a position.
        long l = 0, r = count - 1;
        while (l <= r)
        {
            long m = (l + r) / 2;

            long currID = BitConverter.ToInt64(Read(16 + m * FeedbackData.DataSize, 8), 0);

            if (id == currID) return 16 + m * FeedbackData.DataSize;

            if (id < currID) r = m - 1;
            else l = m + 1;
        }
        return -1;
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

    /// <summary>
    /// Count of feedbacks.
    /// </summary>
    public static long Count
    {
        get
        {
            return BitConverter.ToInt64(Read(0, 8), 0);
        }
    }

    /// <summary>
    /// Bytes 8-16 store the next ID to generate.
    /// </summary>
    public static long GenerateID
    {
        get
        {
            // Each read uses up an ID by writing back the next value, so reading the property
            // twice gives two different IDs.
            long id = BitConverter.ToInt64(Read(8, 8), 0);
            Write(BitConverter.GetBytes(id + 1), 8);

            return id;
        }
    }
}
