using System;
using System.Collections.Generic;

public class UserData
{
    public class UserStats
    {
        public int KillCount { get; set; }
    }

    /// <summary>
    /// Serialize always pads Friends to this many 8-byte slots, so changing it changes DataSize and
    /// every stored record. Friends must not hold more, or the padding length goes negative and
    /// Serialize throws.
    /// </summary>
    public static int MaxFriendsCount
    {
        get { return 50; }
    }

    public static int DataSize
    {
        // ID - 8.
        // Provider - 1.
        // Login - 64 ( 4 login size + 60 login ).
        // Password - 64 ( 4 password size + 60 password ).
        // Nickname - 64 ( 4 nickname size + 60 nickname ).
        // CountryCode - 1.
        // Level - 4.
        // Coin - 4.
        // LastGetFreeCoinTimeUNIX - 4.
        // Stats.KillCount - 4.
        // Friends - 404 ( 4 friends count + 50 * 8 friends ).
        // 8 + 1 + 64 + 64 + 64 + 1 + 4 + 4 + 4 + 4 + 404 = 622
        get { return 8 + 1 + 64 + 64 + 64 + 1 + 4 + 4 + 4 + 4 + 4 + MaxFriendsCount * 8; }
    }

    public long ID { get; set; }
    public ProviderType Provider { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public string Nickname { get; set; }
    public CountryCode CountryCode { get; set; }
    public int Level { get; set; }
    public int Coin { get; set; }
    public DateTime LastGetFreeCoinTime { get; set; }
    public UserStats Stats { get; set; } = new UserStats();
    /// <summary>
    /// Friends' IDs; a pending friendship offer from user X stands as -X.
    /// </summary>
    public List<long> Friends { get; set; } = new List<long>();

    public UserData Init(long id, ProviderType provider, string login, string password, string nickname, CountryCode countryCode)
    {
        ID = id;
        Provider = provider;
        Login = login;
        Password = password;
        Nickname = nickname;
        CountryCode = countryCode;
        LastGetFreeCoinTime = 0.UnixToTime();

        return this;
    }

    #region Serialization, Deserialization

    public static UserData Deserialize(byte[] buffer, int index = 0)
    {
        UserData data = new UserData()
        {
            ID = BitConverter.ToInt64(buffer, index),
            Provider = (ProviderType)buffer[8 + index]
        };

        data.Login = ReadString(buffer, 8 + 1 + index);
        data.Password = ReadString(buffer, 8 + 1 + 64 + index);
        data.Nickname = ReadString(buffer, 8 + 1 + 64 + 64 + index);

        // Skips ID, provider and three 64-byte string slots: index now sits 201 bytes into the
        // record, at CountryCode.
        index += 8 + 1 + 64 + 64 + 64;
        data.CountryCode = (CountryCode)buffer[index];
        data.Level = BitConverter.ToInt32(buffer, 1 + index);
        data.Coin = BitConverter.ToInt32(buffer, 1 + 4 + index);
        data.LastGetFreeCoinTime = BitConverter.ToInt32(buffer, 1 + 4 + 4 + index).UnixToTime();
        data.Stats.KillCount = BitConverter.ToInt32(buffer, 1 + 4 + 4 + 4 + index);

        // The friends count follows at offset 218; only that many IDs are read, and the zero
        // padding after them is ignored.
        index += 1 + 4 + 4 + 4 + 4;
        int count = BitConverter.ToInt32(buffer, index);
        for (int i = 0; i < count; i++)
        {
            data.Friends.Add(BitConverter.ToInt64(buffer, 4 + i * 8 + index));
        }

        return data;
    }

    static string ReadString(byte[] buffer, int index)
    {
        int size = BitConverter.ToInt32(buffer, index);
        return System.Text.Encoding.UTF8.GetString(buffer, 4 + index, size);
    }

    /// <summary>
    /// 622 bytes.
    /// </summary>
    public byte[] Serialize()
    {
        List<byte> ret = new List<byte>(UserData.DataSize);

        ret.AddRange(BitConverter.GetBytes(ID));
        ret.Add((byte)Provider);
        WriteString(ret, Login);
        WriteString(ret, Password);
        WriteString(ret, Nickname);
        ret.Add((byte)CountryCode);
        ret.AddRange(BitConverter.GetBytes(Level));
        ret.AddRange(BitConverter.GetBytes(Coin));
        // Deserialize reads this field back as 4 bytes.
        ret.AddRange(BitConverter.GetBytes(LastGetFreeCoinTime.TimeToUnix()));
        ret.AddRange(BitConverter.GetBytes(Stats.KillCount));

        ret.AddRange(BitConverter.GetBytes(Friends.Count));
        foreach (long friend in Friends)
        {
            ret.AddRange(BitConverter.GetBytes(friend));
        }
        // Zero-fills the unused friend slots so every record is DataSize bytes; with 3 friends
        // this adds 47 × 8 = 376 bytes.
        ret.AddRange(new byte[(MaxFriendsCount - Friends.Count) * 8]);

        return ret.ToArray();
    }

    static void WriteString(List<byte> ret, string text)
    {
        byte[] bytes = text.GetUTF8Bytes(60);
        ret.AddRange(BitConverter.GetBytes(bytes.Length));
        ret.AddRange(bytes);
        // Each string slot is 64 bytes whatever the text length; bytes must be at most 60 long or
        // this array size goes negative.
        ret.AddRange(new byte[60 - bytes.Length]);
    }

    #endregion

    public override string ToString()
    {
        return "{\"ID\":" + ID + ", \"Provider\":\"" + Provider + "\", \"Login\":\"" + Login + "\", \"Nickname\":\"" + Nickname + "\", \"CountryCode\":\"" + CountryCode + "\", \"Level\":" + Level + ", \"Coin\":" + Coin + ", \"KillCount\":" + Stats.KillCount + ", \"Friends\":[" + string.Join(", ", Friends) + "]}";
    }
}
