/*
 * Holds one feedback entry and converts it to and from a fixed 280-byte record built with
 * BitConverter, so every record in a file takes the same slot size.
 */
using System;
using System.Collections.Generic;

public class FeedbackData
{
    /// <summary>
    /// Must equal the byte count Serialize produces, because FeedbacksDatabase uses it as the
    /// record stride; changing the layout means changing both.
    /// </summary>
    public static int DataSize
    {
        // ID - 8.
        // UserID - 8.
        // Star - 4.
        // Message - 256 ( 4 message size + 252 message ).
        // DateUNIX - 4.
        // 8 + 8 + 4 + 256 + 4 = 280
        get { return 8 + 8 + 4 + 256 + 4; }
    }

    public long ID { get; set; }
    public long UserID { get; set; }
    /// <summary>
    /// Looked up through UsersDatabase.FindUser on each access rather than stored.
    /// </summary>
    public UserData User { get { return UsersDatabase.FindUser(UserID); } }
    public int Star { get; set; }
    public string Message { get; set; }
    public DateTime Date { get; set; }

    public FeedbackData Init(long id, long userID, int star, string message)
    {
        ID = id;
        UserID = userID;
        Star = star;
        Message = message;
        // Set to the current local time; serialization keeps only whole seconds since 1970.
        Date = DateTime.Now;

        return this;
    }

    #region Serialization, Deserialization

    /// <summary>
    /// Reads one record starting at index, with offsets matching Serialize: ID at 0, UserID at 8,
    /// Star at 16, message length at 20, message bytes at 24 and the Unix date at 276 (24 + 252).
    /// </summary>
    public static FeedbackData Deserialize(byte[] buffer, int index = 0)
    {
        FeedbackData data = new FeedbackData()
        {
            ID = BitConverter.ToInt64(buffer, index),
            UserID = BitConverter.ToInt64(buffer, 8 + index),
            Star = BitConverter.ToInt32(buffer, 8 + 8 + index)
        };

        int size = BitConverter.ToInt32(buffer, 8 + 8 + 4 + index);
        // Only size bytes of the 252-byte message field are decoded, so the zero padding after
        // them is ignored.
        data.Message = System.Text.Encoding.UTF8.GetString(buffer, 8 + 8 + 4 + 4 + index, size);

        data.Date = BitConverter.ToInt32(buffer, 8 + 8 + 4 + 4 + 252 + index).UnixToTime();

        return data;
    }

    /// <summary>
    /// 280 bytes.
    /// </summary>
    public byte[] Serialize()
    {
        List<byte> ret = new List<byte>(FeedbackData.DataSize);

        ret.AddRange(BitConverter.GetBytes(ID));
        ret.AddRange(BitConverter.GetBytes(UserID));
        ret.AddRange(BitConverter.GetBytes(Star));

        // Message is cut to 252 UTF-8 bytes at a character boundary, and 252 minus its length in
        // zero bytes keeps the record at 280 bytes; for example, a 10-byte message gets 242
        // padding bytes.
        byte[] msg = Message.GetUTF8Bytes(252);
        ret.AddRange(BitConverter.GetBytes(msg.Length));
        ret.AddRange(msg);
        ret.AddRange(new byte[252 - msg.Length]);

        ret.AddRange(BitConverter.GetBytes(Date.TimeToUnix()));

        return ret.ToArray();
    }

    #endregion

    public override string ToString()
    {
        return "{\"ID\":" + ID + ", \"UserID\":\"" + UserID + "\", \"Star\":\"" + Star + "\", \"Message\":\"" + Message + "\", \"Date\": \"" + Date +"\"}";
    }
}
