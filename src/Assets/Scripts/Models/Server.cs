/*
 * Runs a game account server over two transport hosts, one plain and one WebSocket, and answers
 * binary requests whose first byte selects the operation. Update drains incoming events each frame
 * and passes data packets to ExecuteRequest, which decodes fields from the shared static buffer
 * and writes replies into the shared static sendBuffer. A connection must pass a version check
 * before any other request is served. Login state is kept twice: Listeners maps a user id to its
 * host, connection and scene, and OnlineUsers maps host and connection back to the user id.
 * Logined and Logout keep these two maps in step and tell online friends about the change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Types;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System;

public class Server : MonoBehaviour
{
    /// <summary>
    /// Build number that clients must echo in CheckVersion; a mismatch means the connection is
    /// never added to CheckedConnections.
    /// </summary>
    [SerializeField] int _version = 0;
    public static int Host { get; private set; }
    public static int WebHost { get; private set; }
    public static bool IsInitilized { get; private set; } = false;
    /// <summary>
    /// Channel ids returned by AddChannel in Awake; every reply goes on ReliableChannel except the
    /// user search, which uses the fragmented one because its reply can be large.
    /// </summary>
    public static byte ReliableChannel { get; private set; }
    public static byte ReliableFragmentedChannel { get; private set; }

    /// <summary>
    /// Single receive buffer reused for every packet, so any field a handler needs has to be read
    /// before the next Receive call overwrites it.
    /// </summary>
    static byte[] buffer = new byte[65535];
    /// <summary>
    /// Single outgoing buffer shared by every reply and notification; each message is built from
    /// offset 0 and sent before the next one is built, so building a second message in between
    /// would corrupt the first.
    /// </summary>
    static byte[] sendBuffer = new byte[65535];
    /// <summary>
    /// Holds an entry only while the user is logged in; the scene string starts empty and is
    /// changed by ChangeServer.
    /// </summary>
    public static Dictionary<long, (int, int, string)> Listeners = new Dictionary<long, (int, int, string)>();//UserID ( HostID , ConnectionID , Scene )
    /// <summary>
    /// Reverse of Listeners, keyed first by host id; both inner dictionaries are created in Awake,
    /// so a lookup with any other host id throws.
    /// </summary>
    public static Dictionary<int, Dictionary<int, long>> OnlineUsers = new Dictionary<int, Dictionary<int, long>>();//HostID ( ConnectionID , UserID )
    /// <summary>
    /// Per host, a list of connection ids kept in ascending order by AddCheckedConnection so
    /// CheckConnection can binary search it.
    /// </summary>
    public static Dictionary<int,List<int>> CheckedConnections = new Dictionary<int, List<int>>();

    [ContextMenu("Change Version")]
    public void ChangeVersion()
    {
        // Picks a new random build number from the editor context menu, so clients still sending
        // the old number fail CheckVersion.
        _version = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
    }
    private void Awake()
    {
        Application.targetFrameRate = 60;
        // Transport must be initialised before the config, channels and hosts below are created.
        NetworkTransport.Init(new GlobalConfig());
        ConnectionConfig config = new ConnectionConfig();
        // Messages larger than this fragment size need the ReliableFragmented channel added next.
        config.FragmentSize = 900;
        ReliableChannel = config.AddChannel(QosType.Reliable);
        ReliableFragmentedChannel = config.AddChannel(QosType.ReliableFragmented);

        // The certificate files are given as relative paths, so they are resolved from the process
        // working directory.
        config.SSLCertFilePath = "certificate.crt";
        config.SSLCAFilePath = "ca_bundle.crt";
        config.SSLPrivateKeyFilePath = "private.key";
        // One topology, allowing up to 1000 connections, is shared by both hosts.
        HostTopology topology = new HostTopology(config, 1000);
        // Both hosts listen on all interfaces: the plain host on 8565 and the WebSocket host on
        // 8566; their returned ids key every per-host dictionary.
        Host = NetworkTransport.AddHost(topology, 8565, "0.0.0.0");
        WebHost = NetworkTransport.AddWebsocketHost(topology, 8566, "0.0.0.0");

        // Registering both host ids here lets Update and the handlers index OnlineUsers and
        // CheckedConnections without checking for a missing key.
        OnlineUsers.Add(Host, new Dictionary<int, long>());
        OnlineUsers.Add(WebHost, new Dictionary<int, long>());
        CheckedConnections.Add(Host, new List<int>());
        CheckedConnections.Add(WebHost, new List<int>());

        IsInitilized = true;
    }
    void Update()
    {
        // Guards against Update running before Awake has set up the transport.
        if (!IsInitilized)
            return;
        int host, conid, dataSize;
        byte error;
        NetworkEventType eventType;
        // Keeps draining queued events in one frame until Receive reports Nothing, so a burst of
        // packets is handled in one pass instead of one per frame.
        do
        {
            eventType = NetworkTransport.Receive(out host  , out conid, out int socketid, buffer, buffer.Length, out dataSize, out error);
            switch (eventType)
            {
                case NetworkEventType.Nothing: return;
                case NetworkEventType.DataEvent:
                    // Data packets whose first byte is 117 are skipped; every other value is
                    // treated as a ReceiveMessageType.
                    if (buffer[0] != 117)
                    {
                        // Logs the message type for every request except Login.
                        if(buffer[0] != (byte)ReceiveMessageType.Login)
                            Debug.Log($"Data: {(ReceiveMessageType)buffer[0]}");
                        // ExecuteRequest is async void and is not awaited, so the loop continues
                        // as soon as the handler reaches its first await, and the next Receive may
                        // refill buffer.
                        ExecuteRequest((ReceiveMessageType)(buffer[0]), host, conid);
                    }
                    break;
                case NetworkEventType.ConnectEvent:
                    Debug.Log("Listener Connected");
                    break;
                case NetworkEventType.DisconnectEvent:
                    Debug.Log("Disconnected");
                    // On disconnect the user bound to this connection, if any, is logged out so
                    // friends learn they went offline and both login maps drop the entry.
                    var onlineUsers = OnlineUsers[host];
                    if (onlineUsers.ContainsKey(conid))
                    {
                        Logout(onlineUsers[conid]);
                    }
                    // Drops the version-checked mark so a reused connection id has to pass
                    // CheckVersion again.
                    var checkedConnections = CheckedConnections[host];
                    if (checkedConnections.Contains(conid))
                    {
                        checkedConnections.Remove(conid);
                    }
                    break;
            }
        } while (eventType != NetworkEventType.Nothing);
    }
    /// <summary>
    /// Handles one decoded request from the shared buffer, with the type byte at offset 0 and
    /// fields after it. CheckVersion is served first and needs no prior state; every other type
    /// needs the connection to be in CheckedConnections. Handlers that act on a user id sent in the
    /// packet call CheckUser, so a connection can only change the account it is logged in as.
    /// Replies go back to the same host and connection, and notifications go to other users through
    /// their Listeners entry.
    /// </summary>
    public async void ExecuteRequest(ReceiveMessageType msgType, int host, int connection)
    {
        if (msgType == ReceiveMessageType.CheckVersion)
        {
            // Four-byte version at offset 1; the reply is two bytes, the type and 1 for a match or
            // 0 otherwise.
            int version = BitConverter.ToInt32(buffer, 1);
            sendBuffer[0] = (byte)ServerMessageType.CheckVersion;
            if (version == _version)
            {
                AddCheckedConnection(host, connection);
                sendBuffer[1] = Convert.ToByte(true);
            }
            else
                sendBuffer[1] = Convert.ToByte(false);
            Send(sendBuffer, 2, host, connection, ReliableChannel);
            return;
        }

        // Requests from connections that have not passed CheckVersion are dropped with no reply.
        if (!CheckConnection(host, connection))
        {
            return;
        }

        switch (msgType)
        {
            case ReceiveMessageType.Login:

                // The remote address is read here, before the Guest branch awaits, because it is
                // needed for the country lookup.
                NetworkTransport.GetConnectionInfo(host, connection, out string address, out int port, out NetworkID networkID, out NodeID nodeID, out byte error);
                // Byte 1 picks the login method; the remaining layout depends on it.
                ProviderType provider = (ProviderType)(buffer[1]);
                switch (provider)
                {
                    case ProviderType.Auto:
                        Debug.Log($"Auto Login");
                        {
                            // Auto layout: user id in 8 bytes at offset 2, password length as 4
                            // bytes at offset 10, then UTF-8 password from offset 14.
                            long userid = BitConverter.ToInt64(buffer, 2);
                            int passSize = BitConverter.ToInt32(buffer, 10);
                            string password = Encoding.UTF8.GetString(buffer, 14, passSize);
                            Debug.Log($"{userid}");

                            // A null result means the id and password pair did not match, and the
                            // client gets FailedRequest with WrongPassword.
                            UserData user = UsersDatabase.Login(userid, password);
                            if (user != null)
                            {
                                // Logined runs before the reply is built because it writes its
                                // friend notification into sendBuffer.
                                Logined(user, host, connection);
                                int index = 0;
                                sendBuffer[index++] = (byte)ServerMessageType.Login;
                                index = CopyBuffer(user.Serialize(), sendBuffer, index);
                                Send(sendBuffer, index, host, connection, ReliableChannel);
                            }
                            else
                            {
                                sendBuffer[0] = (byte)ServerMessageType.FailedRequest;
                                sendBuffer[1] = (byte)FailedMessage.WrongPassword;
                                Send(sendBuffer, 2, host, connection, ReliableChannel);
                            }
                        }
                        break;
                    case ProviderType.Guest:
                        Debug.Log($"Guest Login");
                        {
                            // A guest account gets a random password with a "p_" prefix and a
                            // random 8-character nickname suffix, both from
                            // UsersDatabase.GenerateCode.
                            UserData user = new UserData();
                            string password = "p_" + UsersDatabase.GenerateCode(20);
                            string nickname = "Guest_" + UsersDatabase.GenerateCode(8);
                            // Looks up the client address with an HTTP request; the IPWHOIS_URL
                            // environment variable overrides the default endpoint and the address
                            // is appended to it.
                            var response = await RequestAsync((Environment.GetEnvironmentVariable("IPWHOIS_URL") ?? "https://ipwhois.app/json/") + address);
                            var data = JsonConvert.DeserializeObject<IP_Info>(response);
                            CountryCode countryCode;
                            // The TryParse result is ignored, so an unknown code leaves
                            // countryCode at the enum's default value.
                            Enum.TryParse<CountryCode>(data.country_code, out countryCode);

                            // The new account is stored before Logined, so it is in the database
                            // when friends and the reply refer to it.
                            user.Init(UsersDatabase.GenerateID, ProviderType.Guest, "guest", password, nickname, countryCode);
                            UsersDatabase.AddUser(user);
                            Debug.Log(user);
                            Logined(user, host, connection);

                            int index = 0;
                            sendBuffer[index++] = (byte)ServerMessageType.Login;
                            index = CopyBuffer(user.Serialize(), sendBuffer, index);
                            Send(sendBuffer, index, host, connection, ReliableChannel);
                        }
                        break;
                    case ProviderType.Login:
                        Debug.Log($"Login");
                        {
                            // Password login is only accepted on a connection that already has a
                            // logged-in user, usually a guest session; otherwise there is no reply
                            // at all.
                            var onlineUsers = OnlineUsers[host];
                            if (onlineUsers.ContainsKey(connection))
                            {
                                // Layout from offset 2: 4-byte login length and UTF-8 login, then
                                // 4-byte password length and UTF-8 password.
                                int index = 2;
                                long guestID = onlineUsers[connection];
                                int size = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                string login = Encoding.UTF8.GetString(buffer, index, size);
                                index += size;

                                size = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                string password = Encoding.UTF8.GetString(buffer, index, size);
                                index += size;

                                // On success Logined first logs out the guest bound to this
                                // connection, then binds the real account.
                                UserData user = UsersDatabase.Login(login, password);
                                if (user != null)
                                {
                                    Logined(user, host, connection);
                                    index = 0;
                                    sendBuffer[index++] = (byte)ServerMessageType.Login;
                                    index = CopyBuffer(user.Serialize(), sendBuffer, index);
                                    Send(sendBuffer, index, host, connection, ReliableChannel);

                                    // The previous account is deleted only when it was a guest, so
                                    // switching between two real accounts keeps both.
                                    var guest = UsersDatabase.FindUser(guestID);
                                    if (guest.Provider == ProviderType.Guest)
                                    {
                                        UsersDatabase.RemoveUser(guestID);
                                    }
                                }
                                else
                                {
                                    sendBuffer[0] = (byte)ServerMessageType.FailedRequest;
                                    sendBuffer[1] = (byte)FailedMessage.WrongLogin;
                                    Send(sendBuffer, 2, host, connection, ReliableChannel);
                                }
                            }
                        }
                        break;
                    case ProviderType.Register:
                        Debug.Log($"Register");
                        {
                            // Register upgrades the account the connection is already logged in
                            // as: a user id at offset 2, then nickname, login and password, each
                            // as a 4-byte length followed by UTF-8 bytes.
                            int index = 2;
                            long userid = BitConverter.ToInt64(buffer, index);
                            index += 8;
                            UserData user = UsersDatabase.FindUser(userid);
                            // CheckUser ties the id in the packet to this connection, so only the
                            // owner can register their account.
                            if (user != null && CheckUser(host, connection, userid))
                            {
                                int size = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                string nickname = Encoding.UTF8.GetString(buffer, index, size);
                                index += size;

                                size = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                string login = Encoding.UTF8.GetString(buffer, index, size);
                                index += size;

                                size = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                string password = Encoding.UTF8.GetString(buffer, index, size);
                                index += size;
                                // The upgrade happens only when CheckLogin returns true; otherwise
                                // the client gets RepeatedLogin and nothing is changed.
                                if (UsersDatabase.CheckLogin(login))
                                {
                                    // Logined is called for a user already bound here: it logs
                                    // that user out and back in, which resends the online notice
                                    // to friends before sendBuffer is reused for the reply.
                                    Logined(user, host, connection);
                                    user.Provider = ProviderType.Login;
                                    user.Nickname = nickname;
                                    user.Login = login;
                                    user.Password = password;
                                    Debug.Log(user);
                                    UsersDatabase.UpdateUser(user);
                                    index = 0;
                                    sendBuffer[index++] = (byte)ServerMessageType.Login;
                                    index = CopyBuffer(user.Serialize(), sendBuffer, index);
                                    Send(sendBuffer, index, host, connection, ReliableChannel);
                                }
                                else
                                {
                                    sendBuffer[0] = (byte)ServerMessageType.FailedRequest;
                                    sendBuffer[1] = (byte)FailedMessage.RepeatedLogin;
                                    Send(sendBuffer, 2, host, connection, ReliableChannel);
                                }
                            }
                        }
                        break;
                    case ProviderType.Facebook:
                        Debug.Log($"Facebook");
                        {
                            // External provider login, which needs an existing session on this
                            // connection, like ProviderType.Login.
                            var onlineUsers = OnlineUsers[host];
                            if (onlineUsers.ContainsKey(connection))
                            {
                                int index = 2;
                                long guestID = onlineUsers[connection];
                                int size = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                string login = Encoding.UTF8.GetString(buffer, index, size);
                                index += size;
                                // The provider id gets an "fb" prefix before it is stored as
                                // Login, which keeps it apart from the "google" prefixed ids and
                                // from plain logins.
                                string loginHashCode = "fb" + login;
                                // A known external id logs into that account and removes the
                                // guest; an unknown one turns the current session's account into
                                // this provider's account.
                                UserData user = UsersDatabase.AlternateLogin(loginHashCode);

                                if (user != null)
                                {
                                    Logined(user, host, connection);
                                    index = 0;
                                    sendBuffer[index++] = (byte)ServerMessageType.Login;
                                    index = CopyBuffer(user.Serialize(), sendBuffer, index);
                                    Send(sendBuffer, index, host, connection, ReliableChannel);

                                    var guest = UsersDatabase.FindUser(guestID);
                                    if (guest.Provider == ProviderType.Guest)
                                    {
                                        UsersDatabase.RemoveUser(guestID);
                                    }
                                }
                                else
                                {
                                    // The nickname field follows the provider id in the packet but
                                    // is only read when a new account has to be created.
                                    size = BitConverter.ToInt32(buffer, index);
                                    index += 4;
                                    string nickname = Encoding.UTF8.GetString(buffer, index, size);
                                    index += size;

                                    // The session's own account is converted in place, so its id,
                                    // coins and stats are kept; it stays bound to this connection,
                                    // so Logined is not called.
                                    user = UsersDatabase.FindUser(guestID);
                                    if (user != null)
                                    {
                                        user.Provider = provider;
                                        user.Login = loginHashCode;
                                        // The account gets a random 12-character password from
                                        // GenerateCode, because sign-in goes through the external
                                        // id.
                                        user.Password = GenerateCode();
                                        user.Nickname = nickname;
                                        UsersDatabase.UpdateUser(user);
                                        index = 0;
                                        sendBuffer[index++] = (byte)ServerMessageType.Login;
                                        index = CopyBuffer(user.Serialize(), sendBuffer, index);
                                        Send(sendBuffer, index, host, connection, ReliableChannel);
                                    }
                                }
                            }
                        }
                        break;
                    case ProviderType.Google:
                        Debug.Log($"Google");
                        {
                            var onlineUsers = OnlineUsers[host];
                            if (onlineUsers.ContainsKey(connection))
                            {
                                // Same layout and flow as the branch above, with a "google" prefix
                                // on the stored login.
                                int index = 2;
                                long guestID = onlineUsers[connection];
                                int size = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                string login = Encoding.UTF8.GetString(buffer, index, size);
                                index += size;
                                var loginHashCode = "google" + login;
                                UserData user = UsersDatabase.AlternateLogin(loginHashCode);

                                if (user != null)
                                {
                                    Logined(user, host, connection);
                                    index = 0;
                                    sendBuffer[index++] = (byte)ServerMessageType.Login;
                                    index = CopyBuffer(user.Serialize(), sendBuffer, index);
                                    Send(sendBuffer, index, host, connection, ReliableChannel);

                                    var guest = UsersDatabase.FindUser(guestID);
                                    if (guest.Provider == ProviderType.Guest)
                                    {
                                        UsersDatabase.RemoveUser(guestID);
                                    }
                                }
                                else
                                {
                                    size = BitConverter.ToInt32(buffer, index);
                                    index += 4;
                                    string nickname = Encoding.UTF8.GetString(buffer, index, size);
                                    index += size;

                                    user = UsersDatabase.FindUser(guestID);
                                    if (user != null)
                                    {
                                        user.Provider = provider;
                                        user.Login = loginHashCode;
                                        user.Password = GenerateCode();
                                        user.Nickname = nickname;
                                        UsersDatabase.UpdateUser(user);
                                        index = 0;
                                        sendBuffer[index++] = (byte)ServerMessageType.Login;
                                        index = CopyBuffer(user.Serialize(), sendBuffer, index);
                                        Send(sendBuffer, index, host, connection, ReliableChannel);
                                    }
                                }
                            }
                        }
                        break;
                }
                break;
            case ReceiveMessageType.GetFreeCoin:
                {
                    Debug.Log("Get Free Coins");
                    // User id at offset 1; the reward only goes to the account this connection is
                    // logged in as.
                    long userid = BitConverter.ToInt64(buffer, 1);
                    Debug.Log(userid);
                    var user = UsersDatabase.FindUser(userid);
                    Debug.Log(user);
                    if (user != null && CheckUser(host, connection, userid))
                    {
                        int index = 0;
                        sendBuffer[index++] = (byte)ServerMessageType.GetFreeCoin;
                        // Elapsed minutes are rounded to the nearest integer before the
                        // comparison, so 60.4 minutes gives 60 and no coins, while 60.6 gives 61
                        // and grants 10 coins and resets the timer.
                        if (Convert.ToInt32((DateTime.Now - user.LastGetFreeCoinTime).TotalMinutes) > 60)
                        {
                            user.LastGetFreeCoinTime = DateTime.Now;
                            user.Coin += 10;
                        }
                        // The serialized user is sent whether or not coins were granted, so the
                        // client always gets its current balance and timer.
                        index = CopyBuffer(user.Serialize(), sendBuffer, 1);
                        Send(sendBuffer, index, host, connection, ReliableChannel);
                        UsersDatabase.UpdateUser(user);
                    }
                }
                break;
            case ReceiveMessageType.GetFriendInfo:
                {
                    // Any checked connection may ask about any user id, with no login needed; the
                    // reply has no login or password fields.
                    long userid = BitConverter.ToInt64(buffer, 1);
                    Debug.Log($"Get Friend Info {userid}");
                    var user = UsersDatabase.FindUser(userid);
                    if (user != null)
                    {
                        int index = 0;
                        sendBuffer[index++] = (byte)ServerMessageType.GetFriendInfo;
                        index = CopyBuffer(BitConverter.GetBytes(user.ID), sendBuffer, index);
                        var bytes = Encoding.UTF8.GetBytes(user.Nickname);
                        index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
                        index = CopyBuffer(bytes, sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(user.Level), sendBuffer, index);
                        // Reply layout after id, nickname and level: an online byte, the scene as
                        // length plus UTF-8 bytes (empty when offline), then one country byte.
                        if (Listeners.ContainsKey(user.ID))
                        {
                            sendBuffer[index++] = Convert.ToByte(true);
                            bytes = Encoding.UTF8.GetBytes(Listeners[user.ID].Item3);
                        }
                        else
                        {
                            sendBuffer[index++] = Convert.ToByte(false);
                            bytes = Encoding.UTF8.GetBytes("");
                        }
                        index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
                        index = CopyBuffer(bytes, sendBuffer, index);
                        sendBuffer[index++] = (byte)user.CountryCode;
                        Send(sendBuffer, index, host, connection, ReliableChannel);
                    }
                }
                break;
            case ReceiveMessageType.FriendshipOffer:
                {
                    Debug.Log("Friendship Offer");
                    // Sender id at offset 1 and target id at offset 9; both users need room under
                    // MaxFriendsCount and an offer to oneself is ignored.
                    long sourceUserID = BitConverter.ToInt64(buffer, 1);
                    long destUserID = BitConverter.ToInt64(buffer, 9);
                    var sourceUser = UsersDatabase.FindUser(sourceUserID);
                    var destUser = UsersDatabase.FindUser(destUserID);
                    if (sourceUser != null && destUser != null && CheckUser(host, connection, sourceUserID) && sourceUser.Friends.Count < UserData.MaxFriendsCount && destUser.Friends.Count < UserData.MaxFriendsCount && sourceUserID != destUserID)
                    {
                        // Friends holds positive ids for confirmed friends and negated ids for
                        // pending offers received, so -sourceUserID in the target's list marks an
                        // open offer from the sender.
                        if (!(sourceUser.Friends.Contains(destUserID) || destUser.Friends.Contains(-sourceUserID)))
                        {
                            // The offer is stored even when the target is offline, and the
                            // notification is only pushed when they have a live connection.
                            destUser.Friends.Add(-sourceUserID);
                            if (Listeners.ContainsKey(destUserID))
                            {
                                int index = 0;
                                sendBuffer[index++] = (byte)ServerMessageType.FriendshipOffer;
                                index = CopyBuffer(BitConverter.GetBytes(sourceUserID), sendBuffer, index);
                                var value = Listeners[destUserID];
                                Send(sendBuffer, index, value.Item1, value.Item2, ReliableChannel);
                            }
                            UsersDatabase.UpdateUser(destUser);
                        }
                    }
                }
                break;
            case ReceiveMessageType.FriendshipAccept:
                {
                    Debug.Log("Friendship Accept");
                    long sourceUserID = BitConverter.ToInt64(buffer, 1);
                    long destUserID = BitConverter.ToInt64(buffer, 9);
                    var sourceUser = UsersDatabase.FindUser(sourceUserID);
                    var destUser = UsersDatabase.FindUser(destUserID);
                    // Here the sender is the one accepting: they need a pending negated entry for
                    // destUserID, and the offerer needs room for one more friend.
                    if (sourceUser != null && destUser != null && CheckUser(host, connection, sourceUserID) && sourceUser.Friends.Contains(-destUserID) && destUser.Friends.Count < UserData.MaxFriendsCount)
                    {
                        // Replaces the pending entry with a confirmed one on the accepting side
                        // and adds the mirror entry on the offerer's side, so both lists agree.
                        sourceUser.Friends.Remove(-destUserID);
                        sourceUser.Friends.Add(destUserID);
                        destUser.Friends.Add(sourceUserID);

                        if (Listeners.ContainsKey(sourceUserID))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)ServerMessageType.FriendshipAccept;
                            index = CopyBuffer(BitConverter.GetBytes(destUserID), sendBuffer, index);
                            var value = Listeners[sourceUserID];
                            Send(sendBuffer, index, value.Item1, value.Item2, ReliableChannel);
                        }

                        if (Listeners.ContainsKey(destUserID))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)ServerMessageType.FriendshipAccept;
                            index = CopyBuffer(BitConverter.GetBytes(sourceUserID), sendBuffer, index);
                            var value = Listeners[destUserID];
                            Send(sendBuffer, index, value.Item1, value.Item2, ReliableChannel);
                        }

                        UsersDatabase.UpdateUser(sourceUser);
                        UsersDatabase.UpdateUser(destUser);
                    }
                }
                break;
            case ReceiveMessageType.FriendshipReject:
                {
                    Debug.Log("Friendship Reject");
                    // Rejecting only removes the pending negated entry from the rejecting user;
                    // the offerer gets no message and needs no check.
                    long userid = BitConverter.ToInt64(buffer, 1);
                    long friendID = BitConverter.ToInt64(buffer, 9);
                    var user = UsersDatabase.FindUser(userid);
                    var friend = UsersDatabase.FindUser(friendID);

                    if (user != null && CheckUser(host, connection, userid))
                    {
                        user.Friends.Remove(-friendID);
                        UsersDatabase.UpdateUser(user);
                    }
                }
                break;
            case ReceiveMessageType.RemoveFriend:
                {
                    Debug.Log("Remove Friend");
                    long userid = BitConverter.ToInt64(buffer, 1);
                    long friendID = BitConverter.ToInt64(buffer, 9);
                    var user = UsersDatabase.FindUser(userid);
                    var friend = UsersDatabase.FindUser(friendID);

                    if (user != null && friend != null && CheckUser(host, connection, userid))
                    {
                        // Removes the confirmed entry on both sides and tells whichever of the two
                        // is online.
                        user.Friends.Remove(friendID);
                        friend.Friends.Remove(userid);

                        if (Listeners.ContainsKey(userid))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)ServerMessageType.RemoveFriend;
                            index = CopyBuffer(BitConverter.GetBytes(friendID), sendBuffer, index);
                            var value = Listeners[userid];
                            Send(sendBuffer, index, value.Item1, value.Item2, ReliableChannel);
                        }

                        if (Listeners.ContainsKey(friendID))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)ServerMessageType.RemoveFriend;
                            index = CopyBuffer(BitConverter.GetBytes(userid), sendBuffer, index);
                            var value = Listeners[friendID];
                            Send(sendBuffer, index, value.Item1, value.Item2, ReliableChannel);
                        }

                        UsersDatabase.UpdateUser(user);
                        UsersDatabase.UpdateUser(friend);
                    }
                }
                break;
            case ReceiveMessageType.UpdateUser:
                {
                    // The client sends its whole serialized user from offset 1, and that object
                    // replaces the stored one once CheckUser confirms ownership.
                    var updatedUser = UserData.Deserialize(buffer, 1);
                    UserData user = UsersDatabase.FindUser(updatedUser.ID);
                    if (user != null && CheckUser(host, connection, updatedUser.ID))
                    {
                        // Rating grows by the kill-count difference: stored 12 kills and an update
                        // with 15 adds 3. The stored copy is read before UpdateUser replaces it.
                        LeaderboardsDatabase.AddRatting(updatedUser.ID, updatedUser.Stats.KillCount - user.Stats.KillCount);
                        UsersDatabase.UpdateUser(updatedUser);
                    }
                }
                break;
            case ReceiveMessageType.GetUserInfo:
                {
                    long userid = BitConverter.ToInt64(buffer, 1);
                    var user = UsersDatabase.FindUser(userid);
                    if (user != null)
                    {
                        int index = 0;
                        sendBuffer[index++] = (byte)ServerMessageType.GetUserInfo;

                        // Online state and scene come from Listeners, not from the stored user.
                        var isOnline = Listeners.ContainsKey(userid);
                        string scene = "";
                        if (isOnline) scene = Listeners[userid].Item3;
                        sendBuffer[index++] = Convert.ToByte(isOnline);
                        var bytes = Encoding.UTF8.GetBytes(scene);
                        index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
                        index = CopyBuffer(bytes, sendBuffer, index);
                        // Login and password are blanked on the object before it is serialized, so
                        // the reply carries them empty.
                        user.Login = "";
                        user.Password = "";
                        index = CopyBuffer(user.Serialize(), sendBuffer, index);
                        Send(sendBuffer, index, host, connection, ReliableChannel);
                    }
                }
                break;
            case ReceiveMessageType.GetLeaderboard:
                {
                    var onlineUsers = OnlineUsers[host];
                    if (onlineUsers.ContainsKey(connection))
                    {
                        long userid = onlineUsers[connection];
                        Debug.LogError(userid);
                        // Byte 1 picks the board and is echoed at offset 1 of the reply.
                        LeaderboardType leaderboardType = (LeaderboardType)(buffer[1]);
                        int index = 0;
                        sendBuffer[index++] = (byte)ServerMessageType.GetLeaderboard;
                        sendBuffer[index++] = buffer[1];
                        // index is reused by AddToSendBuffer as the 1-based rank counter while it
                        // looks for the caller's own entry.
                        index = 0;

                        switch (leaderboardType)
                        {
                            case LeaderboardType.Daily: AddToSendBuffer(LeaderboardsDatabase.DailyLeaderboard); break;
                            case LeaderboardType.Weakly: AddToSendBuffer(LeaderboardsDatabase.WeeklyLeaderboard); break;
                            case LeaderboardType.Seasonly: AddToSendBuffer(LeaderboardsDatabase.SeasonlyLeaderboard); break;
                            case LeaderboardType.AllTime: AddToSendBuffer(LeaderboardsDatabase.AllTimeLeaderboard); break;
                        }
                        Send(sendBuffer, index, host, connection, ReliableChannel);

                        // Writes the caller's own rank as 4 bytes at offset 2 and their rating
                        // from offset 6. If they are not on the board, the zero long written first
                        // leaves those bytes zero. It then writes an entry count at offset 10 and
                        // up to 50 entries, each with id, rating, nickname length and bytes, and
                        // country byte, and leaves index at the end of the message.
                        void AddToSendBuffer(Leaderboard leaderboard)
                        {
                            CopyBuffer(BitConverter.GetBytes(0L), sendBuffer, 2);
                            foreach (var leaderboardNode in leaderboard)
                            {
                                // Counts before comparing, so the first node gives rank 1.
                                index++;
                                if (userid == leaderboardNode.UserID)
                                {
                                    CopyBuffer(BitConverter.GetBytes(index), sendBuffer, 2);
                                    CopyBuffer(BitConverter.GetBytes(leaderboardNode.ratting), sendBuffer, 6);
                                    break;
                                }
                            }
                            index = 10;
                            // Entries are capped at 50; counter counts down the slots that are
                            // still free.
                            int counter = Mathf.Min(leaderboard.Count, 50);
                            index = CopyBuffer(BitConverter.GetBytes(counter), sendBuffer, index);
                            foreach (var leaderboardNode in leaderboard)
                            {
                                if (counter < 1) return;
                                UserData user = UsersDatabase.FindUser(leaderboardNode.UserID);
                                // Nodes whose user no longer exists are skipped and take up no
                                // slot.
                                if (user == null) continue;
                                index = CopyBuffer(BitConverter.GetBytes(user.ID), sendBuffer, index);
                                index = CopyBuffer(BitConverter.GetBytes(leaderboardNode.ratting), sendBuffer, index);
                                var bytes = Encoding.UTF8.GetBytes(user.Nickname);
                                index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
                                index = CopyBuffer(bytes, sendBuffer, index);
                                sendBuffer[index++] = (byte)user.CountryCode;
                                counter--;
                            }
                            // Rewrites the count as the entries actually written: a board of 30
                            // with 2 missing users writes 28, counter ends at 2, and the header
                            // becomes 30 - 2 = 28.
                            CopyBuffer(BitConverter.GetBytes(Mathf.Min(leaderboard.Count, 50) - counter), sendBuffer, 10);
                        }
                    }
                }
                break;
            case ReceiveMessageType.ChangeServer:
                {
                    // Layout: a 4-byte scene length at offset 1, then UTF-8 scene name; it only
                    // updates the scene field of the sender's Listeners entry.
                    int index = 1;
                    int size = BitConverter.ToInt32(buffer, index);
                    index += 4;
                    string newScene = Encoding.UTF8.GetString(buffer, index, size);
                    if (OnlineUsers.ContainsKey(host))
                    {
                        var onlineUsers = OnlineUsers[host];
                        if (onlineUsers.ContainsKey(connection))
                        {
                            long userid = onlineUsers[connection];
                            if (Listeners.ContainsKey(userid))
                            {
                                var value = Listeners[userid];
                                // The tuple is rebuilt because its elements cannot be assigned
                                // inside the dictionary entry.
                                Listeners[userid] = (value.Item1, value.Item2, newScene);
                            }
                        }
                    }
                }
                break;
            case ReceiveMessageType.SendFeedback:
                {
                    int index = 1;
                    if (OnlineUsers.ContainsKey(host))
                    {
                        var onlineUsers = OnlineUsers[host];
                        if (onlineUsers.ContainsKey(connection))
                        {
                            long userid = onlineUsers[connection];
                            if (Listeners.ContainsKey(userid))
                            {
                                // Layout from offset 1: a 4-byte feedback type, a 4-byte text
                                // length, then UTF-8 text; feedback is only stored for logged-in
                                // users.
                                int type = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                int size = BitConverter.ToInt32(buffer, index);
                                index += 4;
                                string text = Encoding.UTF8.GetString(buffer, index, size);
                                index += 4;

                                // The feedback is stored with the sender's user id from the
                                // session, not from the packet.
                                FeedbackData feedback = new FeedbackData().Init(FeedbacksDatabase.GenerateID, userid, type, text);
                                FeedbacksDatabase.AddFeedback(feedback);
                                Debug.Log(feedback);
                            }
                        }
                    }
                }
                break;
            case ReceiveMessageType.FindUserByName:
                {
                    if (OnlineUsers.ContainsKey(host))
                    {
                        var onlineUsers = OnlineUsers[host];
                        if (onlineUsers.ContainsKey(connection))
                        {
                            long userid = onlineUsers[connection];
                            // Layout: a 4-byte search length at offset 1, then UTF-8 text; the
                            // caller's id is passed along with the search text.
                            int index = 1;
                            int size = BitConverter.ToInt32(buffer, index);
                            index += 4;
                            string text = Encoding.UTF8.GetString(buffer, index, size);

                            List<UserData> users = UsersDatabase.FindUsersByName(text, userid);

                            index = 0;
                            sendBuffer[index++] = (byte)ServerMessageType.FindUserByName;
                            index = CopyBuffer(BitConverter.GetBytes(users.Count), sendBuffer, index);
                            foreach (var user in users)
                            {
                                user.Login = "";
                                user.Password = "";
                                index = CopyBuffer(user.Serialize(), sendBuffer, index);
                            }
                            // The reply is a 4-byte count followed by each serialized user with
                            // login and password blanked; it goes on the fragmented channel
                            // because it can exceed one fragment.
                            Send(sendBuffer, index, host, connection, ReliableFragmentedChannel);
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Binds a user to a connection. Any user already on this connection and any other session of
    /// this user are logged out first, so each connection has at most one user and each user at
    /// most one connection. Friends who are online get the same notice layout GetFriendInfo uses,
    /// with online set and an empty scene; the caller then builds its own reply in sendBuffer.
    /// </summary>
    public void Logined(UserData user, int host, int conid)
    {
        //Check stuck user and logout
        var onlineUsers = OnlineUsers[host];
        if (onlineUsers.ContainsKey(conid))
        {
            Logout(onlineUsers[conid]);
        }
        // Logging out an existing session of the same account keeps Listeners.Add below from
        // throwing on a duplicate key.
        if (Listeners.ContainsKey(user.ID))
        {
            Logout(user.ID);
        }
        //Send Friend Login to friends
        if (user != null)
        {
            int index = 0;
            sendBuffer[index++] = (byte)ServerMessageType.GetFriendInfo;
            index = CopyBuffer(BitConverter.GetBytes(user.ID), sendBuffer, index);
            var bytes = Encoding.UTF8.GetBytes(user.Nickname);
            index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
            index = CopyBuffer(bytes, sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(user.Level), sendBuffer, index);
            sendBuffer[index++] = Convert.ToByte(true);
            bytes = Encoding.UTF8.GetBytes("");
            index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
            index = CopyBuffer(bytes, sendBuffer, index);
            sendBuffer[index++] = (byte)user.CountryCode;

            // Only confirmed friends can match here, because pending entries are negative ids and
            // Listeners is keyed by real user ids.
            for (int i = 0; i < user.Friends.Count; i++)
            {
                if (Listeners.ContainsKey(user.Friends[i]))
                {
                    var listener = Listeners[user.Friends[i]];
                    Send(sendBuffer, index, listener.Item1, listener.Item2, ReliableChannel);
                }
            }
        }
        // Both maps are filled together, and Logout removes from both, so a user is in Listeners
        // exactly when their connection is in OnlineUsers.
        Listeners.Add(user.ID, (host, conid, ""));
        onlineUsers.Add(conid, user.ID);
    }
    /// <summary>
    /// Tells online friends that the user went offline, then removes the user from both login maps.
    /// It looks up Listeners directly, so callers first check that the user is online.
    /// </summary>
    public void Logout(long userid)
    {
        var user = UsersDatabase.FindUser(userid);
        if (user != null)
        {
            int index = 0;
            sendBuffer[index++] = (byte)ServerMessageType.GetFriendInfo;
            index = CopyBuffer(BitConverter.GetBytes(user.ID), sendBuffer, index);
            var bytes = Encoding.UTF8.GetBytes(user.Nickname);
            index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
            index = CopyBuffer(bytes, sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(user.Level), sendBuffer, index);
            sendBuffer[index++] = Convert.ToByte(false);
            bytes = Encoding.UTF8.GetBytes("");
            index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
            index = CopyBuffer(bytes, sendBuffer, index);
            sendBuffer[index++] = (byte)user.CountryCode;

            for (int i = 0; i < user.Friends.Count; i++)
            {
                if (Listeners.ContainsKey(user.Friends[i]))
                {
                    var listener = Listeners[user.Friends[i]];
                    Send(sendBuffer, index, listener.Item1, listener.Item2, ReliableChannel);
                }
            }
        }
        // The host and connection are taken from Listeners, so the right per-host map is cleared
        // even when it is not the caller's host.
        var value = Listeners[userid];
        OnlineUsers[value.Item1].Remove(value.Item2);
        Listeners.Remove(userid);
    }
    /// <summary>
    /// Copies fromBuffer, or the range from fromStart up to fromEnd, into toBuffer starting at
    /// index and returns the next write position. Writing 8 bytes at index 1 returns 9.
    /// </summary>
    public static int CopyBuffer(byte[] fromBuffer, byte[] toBuffer, int index, int fromStart = 0, int fromEnd = -1)
    {
        if (fromEnd == -1)
            fromEnd = fromBuffer.Length;
        for (int i = fromStart; i < fromEnd; i++)
        {
            toBuffer[i - fromStart + index] = fromBuffer[i];
        }
        // The return value advances by the whole source length even when a smaller range is
        // copied; every call here uses the defaults, so the two are equal.
        return index + fromBuffer.Length;
    }
    /// <summary>
    /// Pushes a user's serialized state to their live connection; when the user is offline nothing
    /// is sent.
    /// </summary>
    public static void SendUpdateUser(UserData user)
    {
        if (Listeners.ContainsKey(user.ID))
        {
            var listener = Listeners[user.ID];
            int index = 0;
            sendBuffer[index++] = (byte)ServerMessageType.UpdateUser;
            index = CopyBuffer(user.Serialize(), sendBuffer, index);
            Send(sendBuffer, index, listener.Item1, listener.Item2, ReliableChannel);
        }
    }

    /// <summary>
    /// A nonzero error byte from the transport is only logged, and callers carry on as if the send
    /// worked.
    /// </summary>
    public static void Send(byte[] buffer, int count, int host, int connection, int channel)
    {
        byte error;
        NetworkTransport.Send(host, connection, channel, buffer, count, out error);
        if (error != 0)
        {
            Debug.LogError(error);
        }
    }
    /// <summary>
    /// Issues a web request to the URL and reads the whole response body as UTF-8 text.
    /// </summary>
    public async Task<string> RequestAsync(string url)
    {
        var response = await WebRequest.Create(url).GetResponseAsync();
        return new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
    }
    /// <summary>
    /// Inserts the connection id into the host's list at a position that keeps it sorted. For [2,
    /// 5, 9] and con 7 the search ends with min 2 and max 1, so (2 + 1) / 2 + 1 = 2 and the list
    /// becomes [2, 5, 7, 9].
    /// </summary>
    public static void AddCheckedConnection(int host, int con)
    {
        var checkedConnections = CheckedConnections[host];
        int FindIndexForConID()
        {
            int min = 0;
            int max = checkedConnections.Count - 1;
            // An empty list, or an id smaller than the first element, goes to the front without a
            // search.
            if (checkedConnections.Count < 1 || checkedConnections[0] > con)
                return 0;
            while (min <= max)
            {
                int mid = (min + max) / 2;
                // An id already in the list returns its own position, so it is inserted a second
                // time next to the first copy.
                if (con == checkedConnections[mid])
                    return mid;
                else if (con < checkedConnections[mid])
                    max = mid - 1;
                else
                    min = mid + 1;
            }
            // When the loop ends, min is max + 1, so this expression equals min, the first
            // position holding a larger id. For con 10 in [2, 5, 9] it gives 3, the end of the
            // list.
            return (min + max) / 2 + 1;
        }
        checkedConnections.Insert(FindIndexForConID(), con);
    }
    /// <summary>
    /// Binary search over the host's sorted checked list, which is correct only because
    /// AddCheckedConnection keeps it in ascending order and List.Remove keeps the rest in order.
    /// </summary>
    static bool CheckConnection(int host , int con)
    {
        var checkedConnections = CheckedConnections[host];
        int min = 0;
        int max = checkedConnections.Count - 1;
        while (min <= max)
        {
            int mid = (min + max) / 2;
            if (con == checkedConnections[mid])
                return true;
            else if (con < checkedConnections[mid])
                max = mid - 1;
            else
                min = mid + 1;
        }
        return false;
    }
    /// <summary>
    /// True only when this connection is logged in as exactly userid, which stops a client from
    /// acting on another account's id.
    /// </summary>
    static bool CheckUser(int host, int con, long userid)
    {
        var onlineUsers = OnlineUsers[host];
        return onlineUsers.ContainsKey(con) && onlineUsers[con] == userid;
    }

    /// <summary>
    /// Builds a random string from a cryptographic generator, with each character a digit, an
    /// upper-case letter or a lower-case letter.
    /// </summary>
    internal static string GenerateCode(int length = 12)
    {
        StringBuilder sb = new StringBuilder();
        int ires;
        using (var rng = RandomNumberGenerator.Create())
        {
            byte[] randomBytes = new byte[4];
            // Turns four random bytes into an unsigned value and reduces it modulo the range
            // width, giving a value from min up to max - 1.
            int Range(int min, int max)
            {
                rng.GetBytes(randomBytes);
                return min + (int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)(max - min));
            }
            for (int i = 0; i < length; i++)
            {
                // Picks one of three groups and then a code inside it: 48 to 57 are the ASCII
                // digits, 65 to 90 the upper-case letters and 97 to 122 the lower-case letters.
                ires = Range(0, 3);
                switch (ires)
                {
                    case 0: ires = Range(48, 58); break;
                    case 1: ires = Range(65, 91); break;
                    case 2: ires = Range(97, 123); break;
                }
                sb.Append((char)ires);
            }
        }
        return sb.ToString();
    }
}
