using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class UsersDatabase : MonoBehaviour
{
    public static FileStream DatabaseFile { get; private set; }

    private void Awake()
    {
        if (File.Exists("UsersDatabase.mdl"))
        {
            DatabaseFile = new FileStream("UsersDatabase.mdl", FileMode.Open);
        }
        else
        {
            DatabaseFile = new FileStream("UsersDatabase.mdl", FileMode.Create);

            Write(BitConverter.GetBytes((long)0), 0);
            Write(BitConverter.GetBytes((long)1), 8);
        }
    }

    private void OnDestroy()
    {
        DatabaseFile.Close();
    }

    /// <summary>
    /// Add new User to database. Its ID must be the last generated.
    /// </summary>
    /// <param name="user"></param>
    public static void AddUser(UserData user)
    {
        long c = Count;
        Write(user.Serialize(), 16 + c * UserData.DataSize);
        Write(BitConverter.GetBytes(c + 1), 0);
    }

    public static void UpdateUser(UserData user)
    {
        long userLoc = GetUserIndex(user.ID);

        if (userLoc != -1)
        {
            Write(user.Serialize(), userLoc);
        }
    }

    public static void RemoveUser(long id)
    {
        long c = Count;
        long userIndex = GetUserIndex(id);

        if (userIndex != -1)
        {
            long last = 16 + (c - 1) * UserData.DataSize;
            for (; userIndex < last; userIndex += UserData.DataSize)
            {
                Write(Read(userIndex + UserData.DataSize, UserData.DataSize), userIndex);
            }

            DatabaseFile.SetLength(last);

            Write(BitConverter.GetBytes(c - 1), 0);
        }
    }

    /// <summary>
    /// Find User of database and return. 
    /// </summary>
    /// <param name="id"></param>
    /// <returns>Return user. return null if not in database.</returns>
    public static UserData FindUser(long id)
    {
        long userIndex = GetUserIndex(id);

        if (userIndex != -1)
        {
            return UserData.Deserialize(Read(userIndex, UserData.DataSize));
        }

        return null;
    }

    /// <returns>Return user. return null if not in database or password is wrong.</returns>
    public static UserData Login(long id, string password)
    {
        UserData user = FindUser(id);

        return user != null && user.Password == password ? user : null;
    }

    /// <returns>Return user. return null if not in database or password is wrong.</returns>
    public static UserData Login(string login, string password)
    {
        UserData user = AlternateLogin(login);

        return user != null && user.Password == password ? user : null;
    }

    /// <summary>
    /// Find User by login (Facebook, Google) and return. return null if not in database.
    /// </summary>
    public static UserData AlternateLogin(string login)
    {
        long count = Count;
        for (long i = 0; i < count; i++)
        {
            UserData user = GetUser(i);
            if (user.Login == login)
                return user;
        }

        return null;
    }

    /// <summary>
    /// True when no user has this login yet.
    /// </summary>
    public static bool CheckLogin(string login)
    {
        return AlternateLogin(login) == null;
    }

    /// <summary>
    /// Users whose nickname holds the text (ignoring case), other than userid, as many as fit in one message.
    /// </summary>
    public static List<UserData> FindUsersByName(string text, long userid)
    {
        List<UserData> users = new List<UserData>();
        int max = (65535 - 5) / UserData.DataSize;
        long count = Count;
        for (long i = 0; i < count && users.Count < max; i++)
        {
            UserData user = GetUser(i);
            if (user.ID != userid && user.Nickname.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1)
                users.Add(user);
        }

        return users;
    }

    static UserData GetUser(long i)
    {
        return UserData.Deserialize(Read(16 + i * UserData.DataSize, UserData.DataSize));
    }

    /// <summary>
    /// Find User location in database(-1 if not in database) and return.
    /// </summary>
    /// <param name="id"></param>
    public static long GetUserIndex(long id)
    {
        // Finding by BinarySearch.
        long count = Count;
        long l = 0, r = count - 1;
        while (l <= r)
        {
            long m = (l + r) / 2;

            long currID = BitConverter.ToInt64(Read(16 + m * UserData.DataSize, 8), 0);

            if (id == currID) return 16 + m * UserData.DataSize;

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
    /// Count of users.
    /// </summary>
    public static long Count
    {
        get
        {
            return BitConverter.ToInt64(Read(0, 8), 0);
        }
    }

    /// <summary>
    /// Bytes 8-16 store the next ID to generate. IDs start at 1: a negative ID is a friendship offer.
    /// </summary>
    public static long GenerateID
    {
        get
        {
            long id = BitConverter.ToInt64(Read(8, 8), 0);
            Write(BitConverter.GetBytes(id + 1), 8);

            return id;
        }
    }

    /// <summary>
    /// Random letters and digits.
    /// </summary>
    public static string GenerateCode(int length)
    {
        return Server.GenerateCode(length);
    }
}
