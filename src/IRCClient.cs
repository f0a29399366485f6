/*
 * Connects to an IRC server over a TCP socket, joins one channel, and turns raw server lines into
 * chat text and a sorted list of nicks for a global chat. Init strips spaces from the nick and
 * starts an asynchronous connect, whose callback registers the client, joins the channel and
 * requests its name list. Update must be called every frame: it sends a keep-alive ping every ten
 * seconds and reads all pending lines through Listen. While isAway is true it also passes buffered
 * messages and user changes to the two callbacks. SendMessage writes outgoing text and echoes it
 * into the same buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using UnityEngine;

internal class IRCClient {
    private TcpClient client;
    private StreamWriter writer;
    private StreamReader reader;
    /// <summary>
    /// Set whenever the users list changes or is cleared; Update resets it after handing the list
    /// to globalChatUpdateUsers.
    /// </summary>
    internal bool changeInUsers;

    /// <summary>
    /// Holds lines waiting to be shown: echoes from SendMessage, received messages and caught
    /// exceptions. Update empties it only while isAway is true, so lines pile up otherwise.
    /// </summary>
    private List<string> messageBuffer = new List<string>();
    /// <summary>
    /// Nicks seen in the channel that carry one of the two prefixes, kept sorted and free of
    /// duplicates.
    /// </summary>
    private List<string> users = new List<string>();

    //server and channel strings
    private const string server = "irc.freenode.net";
    private const int port = 6667;
    private const string USER = "USER __NAME_HERE__ 0 * :NameTest";
    private const string channel = "##SuS4";

    // initialise as not away until lobby is entered
    private bool isAway = true;

    //pings freenode servers every 10sec to stay connected
    private const string ping = "PING :";
    private const float pingTimeout = 10f;
    /// <summary>
    /// Accumulates unscaled time, so keep-alive pings continue even when the game's time scale is
    /// zero.
    /// </summary>
    private float pingTimer;
    private const string pong = "PONG :";

    // initialised names for nick and username
    private string nick = string.Empty;
    internal static readonly string nickPrefix = "[SuS4]";
    internal static readonly string nickAwayPrefix = "[SuS4-]";
    private string nickSuffix = string.Empty;
    /// <summary>
    /// Appended to the nick after a name collision. The counter starts at 1, so the first retry
    /// uses suffix "2", giving for example "[SuS4]Player2".
    /// </summary>
    private int nickSuffixCounter = 1;
    /// <summary>
    /// No-op defaults let Update invoke the callbacks before any listener has been assigned.
    /// </summary>
    internal Action<string> globalChatMessage = a => { };
    internal Action<List<string>> globalChatUpdateUsers = a => { };
    internal bool IsConnected { get { return client != null && client.Connected; } }


    /// <summary>
    /// IRC nicks cannot contain spaces, so for example "Big Tank" becomes "BigTank".
    /// </summary>
    internal void Init(string nickName) {
        nickName = nickName.Replace(" ", string.Empty);
        nick = nickName;
        Connect();
    }

    /// <summary>
    /// Does nothing while already connected. Errors raised while starting the connect are
    /// swallowed, which leaves the client disconnected.
    /// </summary>
    private void Connect() {
        if (!IsConnected) {
            try {
                client = new TcpClient();
                client.BeginConnect(server, port, ConnectCallback, client);
            }
            catch (Exception) {
            }
        }
    }

    /// <summary>
    /// Calls that don't change the state are ignored. The new state is stored even when offline, so
    /// the next registration uses the matching prefix; while connected, a NICK command switches the
    /// prefix at once.
    /// </summary>
    internal void SetAway(bool state) {
        if (isAway == state) return;

        isAway = state;

        if (!IsConnected || client.Available < 0 || writer == null) {
            return;
        }
        try {
            writer.WriteLine("NICK " + GetUserName());
            writer.Flush();
        }
        catch { }
    }
    
    /// <summary>
    /// Sets up the reader and writer, then sends USER (with the placeholder replaced by the current
    /// name), NICK, JOIN and NAMES in that order, since IRC requires registration before a channel
    /// can be joined. Any failure is swallowed.
    /// </summary>
    private void ConnectCallback(IAsyncResult ar) {
        if (!ar.IsCompleted) {
            return;
        }
        try {
            client = new TcpClient(server, port);
            reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream());
            writer.WriteLine(USER.Replace("__NAME_HERE__", GetUserName()));
            writer.Flush();
            // Registers with the nick matching the current away state; SetAway sends the other
            // variant once called.
            writer.WriteLine("NICK " + GetUserName());
            writer.Flush();
            writer.WriteLine("JOIN " + channel);
            writer.Flush();
            writer.WriteLine("NAMES " + channel);
            writer.Flush();
        }
        catch {
        }
    }


    internal void Update() {
        if (client == null || !client.Connected || client.Available < 0 || writer == null || reader == null) {
            return;
        }

        // Example: at 60 frames per second the timer passes 10 after about 600 frames, sends one
        // PING and restarts from zero.
        pingTimer += Time.unscaledDeltaTime;
        if (pingTimer > pingTimeout) {
            pingTimer = 0;
            try {
                writer.WriteLine(ping + server);
                writer.Flush();
            }
            catch { }
        }

        Listen();
        // Buffered lines and user-list changes are delivered only while isAway is true; otherwise
        // they stay queued for a later frame.
        if (isAway) {
            if (messageBuffer.Count > 0) {
                foreach (string messageFromQueue in messageBuffer) {
                    globalChatMessage(messageFromQueue);
                }
                messageBuffer.Clear();
            }

            if (changeInUsers) {
                globalChatUpdateUsers(this.users);
                changeInUsers = false;
            }
        }

    }


    internal void Disconnect() {
        if (client != null && client.Connected) {
            client.GetStream().Close();
            client.Close();
        }

	    users.Clear();
	    // Marks the emptied list as a change to be reported to listeners.
	    changeInUsers = true;
    }

    /// <summary>
    /// The prefix depends on isAway. For example, nick "Player" with isAway true and suffix "2"
    /// gives "[SuS4]Player2".
    /// </summary>
    private string GetUserName() {
        string name = string.Empty;
        if (isAway) {
            name = nickPrefix + nick;
        }
        else {
            name = nickAwayPrefix + nick;
        }
        return name + nickSuffix;
    }

    /// <summary>
    /// "/quit" closes the connection, "/msg" whispers to the nick given as its first word, and any
    /// other text goes to the channel. Example: "/msg Player hi there" yields nick "Player" and
    /// text "hi there", because 5 + 6 + 1 = 12 characters are removed.
    /// </summary>
    internal void SendMessage(string msg) {
        try {
            if (!IsConnected) {
                return;
            }
            if (msg.StartsWith("/quit ")) {   //quits chat
                Disconnect();
            }
            else if (msg.StartsWith("/msg ")) { //whispers messages to users
                string nick = msg.Remove(0, 5).Split(new[] {
                    ' '
                })[0];
                string msg2 = msg.Remove(0, 5 + nick.Length + 1);
                // The nickPrefix is added here, so the user types the target's bare nick.
                writer.WriteLine("PRIVMSG " + nickPrefix + nick + " :" + msg2);
                messageBuffer.Add("*" + this.nick + "* " + msg2);
                writer.Flush();
            }
            else {
                writer.WriteLine("PRIVMSG " + channel + " :" + msg); //sends message to all
                messageBuffer.Add("<" + this.nick + "> " + msg);
                writer.Flush();
            }
        }
        catch {  }

    }

    private void RecieveMessage(string msg) {
        messageBuffer.Add(msg);
    }

    //clean up
    private void OnDestroy() {
        Disconnect();
    }

	/// <summary>
	/// A rename is a removal plus an addition, so a new name without either prefix simply drops the
	/// user from the list.
	/// </summary>
	private void RenameUser(string oldName, string newName) {
		RemoveUser(oldName);
		AddUser(newName);
	}
    private void AddUser(string user) {
        // Only nicks carrying one of the two prefixes are tracked. Duplicates are ignored, and the
        // list is re-sorted after each insert.
        if (!user.StartsWith(nickPrefix) && !user.StartsWith(nickAwayPrefix)) return;
        if (users.Contains(user) == false) {
            users.Add(user);
            users.Sort();
            changeInUsers = true;
        }
    }

	private void RemoveUser(string user) {
		users.Remove(user);
		changeInUsers = true;
	}

    //all communication happens in here between the client and the server
    private void Listen() {
        try {
            while (true) {
                // Stops when neither the socket nor the reader holds bytes, so ReadLine never blocks
                // the frame; a partial line at the end can still block until it completes.
                if(client.Available <= 0 && reader.Peek() < 0)
                    break;
                string line = reader.ReadLine();
                // A JOIN line has the form ":nick!user@host JOIN channel", so the nick lies
                // between the leading colon and the first '!'.
                if (line.EndsWith("JOIN " + channel)) {
                    string name = line.Substring(1, line.IndexOf("!") - 1);
                    AddUser(name);
                }
                else if (line.StartsWith("ERROR :Closing Link:") && line.Contains("(Connection timed out)")) {
                    // Connect returns at once if the socket still reports being connected, so the
                    // reconnect happens only after the link has actually dropped.
                    Connect();
                }
                else if(line.Contains("* "+GetUserName()+" :Nickname is already in use.")) {
                    // On a nick collision the suffix counter is raised and NICK and JOIN are sent
                    // again; the first collision retries with suffix "2".
                    nickSuffixCounter++;
                    nickSuffix = nickSuffixCounter.ToString();
                    writer.WriteLine("NICK " + GetUserName());
                    writer.Flush();
                    writer.WriteLine("JOIN " + channel);
                    writer.Flush();
                }
                else {
                    // Other lines lose their leading colon and are split at '!'. Lines from users
                    // start with "nick!", while server lines have no '!' and are processed only if
                    // they are 353 name replies, recognised by their host prefix.
                    string line2 = line.Remove(0, 1);
                    string[] lineSplit = line2.Split('!');
                    string name = lineSplit[0];
                    string userName = GetUserName();
                    if (((lineSplit.Length > 1 && name.Contains(" PONG ") == false)) || lineSplit[0].StartsWith(lineSplit[0].Split('.')[0] + ".freenode.net 353 ")) {
                        if (lineSplit.Length > 1) {
                            lineSplit = lineSplit[1].Split(':');
                        }
                        else {
                            lineSplit = lineSplit[0].Split(':');
                        }


                        if (lineSplit[0].Contains(" PING ")) { //answer the server's ping so it keeps the connection open
                            writer.WriteLine(pong + lineSplit[1]);
                            writer.Flush();
                        }
                        else if (lineSplit[0].Contains(" QUIT ")) {
                            // Quitting users appear under their prefixed nick, which matches the
                            // stored entries; only a QUIT from this client's bare nick is skipped.
                            if (name != nick) {
                                RemoveUser(name);
                            }
                        }
                        else if (lineSplit[0].Contains("PRIVMSG")) {
                            // string1 is the target, the first word after PRIVMSG: either the
                            // channel or a user's name.
                            string string1 = lineSplit[0].Split(new string[] {
                                " PRIVMSG "
                            }, StringSplitOptions.RemoveEmptyEntries)[1].Split(' ')[0];
                            // The full line is ':' + name + '!' + lineSplit[0] + ':' + text, so
                            // the text starts name.Length + lineSplit[0].Length + 3 characters in.
                            // This keeps any colons inside the message.
                            string msg = line.Substring(name.Length + lineSplit[0].Length + 3);
                            if (name.StartsWith(nickPrefix)) {
                                name = name.Remove(0, nickPrefix.Length);
                            }
                            else if (name.StartsWith(nickAwayPrefix)) {
                                name = name.Remove(0, nickAwayPrefix.Length);
                            }
							if (name == "freenode-connect") { //don't display that user as they're just bots
							}
							else if (string1 == channel) {
                                RecieveMessage("<" + name + "> " + msg);
                            }
                            else if (string1 == userName) {
                                // A message addressed to this client's current prefixed name is
                                // shown as a whisper between asterisks.
                                RecieveMessage("*" + name + "* " + msg);
                            }
                            
                        }
                        else if (lineSplit[0].Contains(" NICK ")) {
                            string oldname = name;
                            // For NICK lines, the part after the colon is the new nick.
                            string newname = lineSplit[1];
                            RenameUser( oldname, newname);
                        }
                        else if (name.StartsWith(name.Split('.')[0] + ".freenode.net 353 ")) {
                            // A name reply carries a space-separated nick list after its first
                            // colon. AddUser filters each entry by prefix.
                            string[] names = line.Remove(0, 1).Split(':')[1].Split(' ');

                            foreach (string nick in names) {
                                AddUser(nick);
                            }
                        }
                    }
                }
            }
        }
        catch (System.Exception ex) {
            // Any exception stops reading for this frame and is shown as a chat line containing
            // its full text.
            RecieveMessage(ex.ToString());
        }
    }
}
