using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using static McServer.Program;

namespace McServer
{
    /// <summary>
    /// Static state shared by every listener worker: byte totals and session counts are common to
    /// all four servers; each server has its own accept event and last accepted client.
    /// </summary>
    public class listener
    {
        // keeps track of how many bytes are received from TCP clients.
        public static decimal totalBytes = 0;

        // keeps the received byte total as shown on the GUI.
        public static decimal ktxt = 0;

        // assume there is no sessions
        public static int sessionNo = 0;

        // number of active sessions
        public static int activeSessions;

        // keeps track of how many iterations user has connected 
        public static int iter =0;

        // Signals if client has connected, one per server at bgwid - 1
        public static ManualResetEventSlim[] tcpClientConnected = { new ManualResetEventSlim (false), new ManualResetEventSlim (false), new ManualResetEventSlim (false), new ManualResetEventSlim (false) };

        // regardless of the type of BackgroundWorker the signature for the event handler is the same
        public static event System.Action<string, int> UpdateLabel;

        // keeps the Test to update Label.
        public static string updateLabelDesc;

        // keeps the id of the Label to update.
        // 1-   active clients, 2- cancellation msg, 3- error msg, 4- byte count
        public static int updateLabelID;

        // create tcp listener client, one per server at bgwid - 1
        public static TcpClient[] client = new TcpClient[4];

        // Message Delegate 
        public delegate void writeAsync(int sessionNo, TcpClient client, TcpListener server, BackgroundWorker bgw,
                DoWorkEventArgs ev, CancellationTokenSource cts, byte[] bytes, IPAddress localAddr,
                int port, int bgwid,  string path, string fileBuffer, int fileSize);

        /* TCP Gateway */
        public static void tcp (int bgwid, string ip, string portID, string path, string fileBuffer,
                BackgroundWorker bgw, DoWorkEventArgs ev, CancellationTokenSource cts)
        {
            // Held outside the try so the finally block can stop the listener even when parsing or
            // Start throws.
            TcpListener server = null;
            
            // show if there is anything prior to this 
            iter++;

            // Only SocketException is caught here; a bad port or IP string throws FormatException,
            // which skips the error label but still runs the finally block.
            try
            {
                // Int32.Parse throws on empty or non-numeric text; TcpListener later throws if the
                // value is outside 0 to 65535.
                int port = Int32.Parse(portID);
                IPAddress localAddr = IPAddress.Parse(ip);

                // Each session gets its own buffer of this size, so concurrent sessions never read
                // into the same array.
                byte[] bytes = new byte[2048];
                Logger.Debug($"Iteration={iter}   tcp server buffer is {bytes.Length} bytes");
                
                // Any value other than the four listed sizes, including null, falls through to
                // 10240000 bytes. Each limit is the label's number times 1024, e.g. 500KB gives
                // 500 * 1024 = 512000.
                int fileSize;
                if (fileBuffer == "100KB")
                {
                    fileSize=Int32.Parse("102400");
                    Logger.Debug($"Iteration={iter}   Buffer parsed to {fileSize}");
                }
                else if (fileBuffer == "500KB")
                {
                    fileSize = Int32.Parse("512000");
                    Logger.Debug($"Iteration={iter}   Buffer parsed to {fileSize}");
                }
                else if (fileBuffer == "1MB")
                {
                    fileSize=Int32.Parse("1024000");
                    Logger.Debug($"Iteration={iter}   Buffer parsed to {fileSize}");
                }
                else if (fileBuffer == "5MB")
                {
                    fileSize=Int32.Parse("5120000");
                    Logger.Debug($"Iteration={iter}   Buffer parsed to {fileSize}");
                }
                else
                {
                    fileSize=Int32.Parse("10240000");
                    Logger.Debug($"Iteration={iter}   Buffer parsed to {fileSize}");
                }

                // Construction does not bind the socket; binding errors such as a port already in
                // use surface at Start.
                server = new TcpListener(localAddr, port);

                // update client label on GUI
                uiUpdate(bgwid: bgwid,   updateLabelID: updateLabelID = 1,   updateLabelDesc: updateLabelDesc = "0 active session(s)");

                // Start listening
                Logger.Info($"Iteration={iter}   Starting tcp server");
                // Start binds the socket and can throw SocketException, which ends this worker
                // through the catch and finally blocks.
                server.Start();

                // Enter the listening loop.
                while (!bgw.CancellationPending)
                {
                    // Reset must come before the next accept is posted, or an earlier Set would
                    // let Wait return at once and reuse the previous client.
                    tcpClientConnected[bgwid - 1].Reset();
                    // Accept requests asynchronously.
                    server.BeginAcceptTcpClient(ar => handle_connection(ar, bgwid), server);

                    // Wait until a client has connected or cancel has been requested
                    // note that cancel will be requested ONLY if StopListener()
                    // function is processed. Otherwise it will stay in the back
                    // listening. Therefore, additional check is required after this.
                    try
                    {
                        // Returns once the accept callback sets the event, or throws when the
                        // token is cancelled.
                        tcpClientConnected[bgwid - 1].Wait(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // After cancellation the loop goes back to the CancellationPending check;
                        // Wait throws again straight away on a cancelled token, so the loop only
                        // ends once the worker itself reports cancellation.
                        continue;
                    }
               
                    // Session numbers keep growing for the life of the process and are not reset
                    // when the listener restarts.
                    sessionNo++;
                    writeAsync w = new writeAsync(write);
                    // The session runs on a thread-pool thread. This server's client is read here,
                    // straight after the callback set it, and a later accept replaces it.
                    w.BeginInvoke(sessionNo, client[bgwid - 1], server, bgw, ev, cts, new byte[bytes.Length], localAddr, port, bgwid, path, fileBuffer, fileSize, null, null);
                }
            }
            catch (SocketException ex)
            {
                // Label 3 shows the error; the finally block still runs and then sets label 2.
                uiUpdate(bgwid: bgwid,   updateLabelID: updateLabelID = 3,   updateLabelDesc: updateLabelDesc = "An exception received. Check logs for details");
                Logger.Error($"Iteration={iter}   An exception received." + ex);
                Logger.Info($"Iteration={iter}   Stopping server due to the error that took place");
            }
            finally
            {
                // set session number back to 0
                activeSessions = 0;
                // Null when parsing failed before the listener was created.
                if (server != null)
                {
                    server.Stop();
                }
                uiUpdate(bgwid: bgwid, updateLabelID: updateLabelID = 2, updateLabelDesc: updateLabelDesc = "Listening stopped gracefully...");
                Logger.Info($"Iteration={iter}   Listening stopped gracefully...");
            }
        }

        // Process the client connection.       
        public static void handle_connection(IAsyncResult ar, int bgwid)
        {
            // EndAcceptTcpClient throws ObjectDisposedException once the listener is stopped with
            // an accept still pending; it is only logged, and the event stays unset.
            try
            {
                // Get the listener that handles the client request.
                TcpListener listener = (TcpListener)ar.AsyncState;

                // End the operation and keep the accepted client.
                client[bgwid - 1] = listener.EndAcceptTcpClient(ar);

                // Signal the listening loop to continue.
                tcpClientConnected[bgwid - 1].Set();
                
            }
            catch (Exception ex)
            {
                Logger.Error($"Iteration={iter}   An exception received." + ex);
            }

        }

        // Process the client connection.       
        private static void write(int sessionNo, TcpClient client, TcpListener server, BackgroundWorker bgw,
                DoWorkEventArgs ev, CancellationTokenSource cts, byte[] bytes, IPAddress localAddr,
                int port, int bgwid, string path, string fileBuffer, int fileSize)
        {
            // Every failure in a session is caught here, so one broken session never ends the
            // listening loop.
            try
            {
                // Increment activeSessions by 1
                sessionCounter(bgwid: bgwid, increment: true, iter: iter);

                // variables for file saving
                NetworkStream stream = client.GetStream();
                // Each later file append or create runs only for data that has actually been read.
                Logger.Info($"Iteration={iter}   Starting session {sessionNo}");
                // Starts empty, so File.Exists is false and the first chunk creates part 00000000.
                string filepath = "";

                // Number of bytes actually read. Only the first i bytes of the buffer are written,
                // since the rest can hold data from an earlier read.
                int i;

                // file part number, written as 8 digits in the file name
                int filePartInt = 0;

                // Loop to receive all the data sent by the client.
                stream.ReadTimeout = 3000;
                // Counts consecutive read timeouts. At 3000 ms each, 100 timeouts end the session
                // after about 300 seconds.
                int waitTime = 0;

                // Checks the shared token, so a cancel ends every session, not only those of one
                // listener.
                while (!cts.IsCancellationRequested)
                {
                    // if no data in X seconds, singla remote client dicsonnect and close active session
                    if (waitTime == 100)
                    {
                        // Both exit paths decrement the session count once and close the client
                        // before leaving the loop.
                        Logger.Info($"Iteration={iter}   Session={sessionNo}   " + "While connected, remote client disconnected. resetting tcp server");

                        // decrease activeSessions as session is terminated
                        sessionCounter(bgwid: bgwid, increment: false, iter: iter);

                        // Closing the client also closes the network stream taken from it.
                        client.Close();
                        break;
                    }
                    
                    // Read blocks for up to ReadTimeout; a timeout raises IOException, which is
                    // handled below.
                    Logger.Debug($"Iteration={iter}   Session={sessionNo}   waiting for data");

                    try
                    {
                        // A return of 0 means the peer closed the connection; only then does the
                        // check below end the session, so data read before a close is still written.
                        i = stream.Read(bytes, 0, bytes.Length);
                        // check if remote client is still connected. If not break loop
                        if (i == 0)
                        {
                            // Logged at Info level because a client disconnect is an expected
                            // way for a session to end.
                            Logger.Info($"Iteration={iter}   Session={sessionNo}   " + "While connected, remote client disconnected. resetting tcp server");
                            // decrease activeSessions as session is terminated
                            sessionCounter(bgwid: bgwid, increment: false, iter: iter);

                            // Closing here also ends the stream used by the Read above.
                            client.Close();
                            break;
                        }
                        // Reaching this line means data was read, so the chunk is written below.
                        Logger.Debug($"Iteration={iter}   Session={sessionNo}   data Available");
                        // data ends the run of consecutive timeouts
                        waitTime = 0;
                        
                    }
                    
                    // catch the exception bc at times the stream could err after X seconds, this is just fail proof. Allows us to increment at the same time
                    catch (IOException)
                    {
                        // Continue skips the write, so nothing is written on a timeout.
                        waitTime++;
                        Logger.Info($"Iteration={iter}   Session={sessionNo}    No data in {stream.ReadTimeout / 1000} seconds");
                        continue;
                    }

                    // Logs the buffer capacity rather than the count read.
                    Logger.Info($"Iteration={iter}   Session={sessionNo}   Receiving{bytes.Length}data");
                    // Adds i to the shared running total and refreshes the byte label.
                    uiByte(bgwid, i);

                    // FileInfo is read again for each chunk, so the size check sees the length on
                    // disk.
                    if (File.Exists(filepath))
                    {

                        // The check adds the full buffer length, not i, so a part is rolled over
                        // while it can still take up to 2048 bytes below the limit.
                        FileInfo filepathChk = new FileInfo(filepath);

                        // if the filesize hasn't reached the limit yet, keep appening
                        if (filepathChk.Length + bytes.Length <= fileSize)
                        {
                            // Logged when the chunk still fits within the current part's size
                            // limit.
                            Logger.Debug($"Iteration={iter}   Session={sessionNo}   File size not reached");
                            // Appends only the first i bytes of the buffer.
                            appened(filepath, bytes, bgwid, i);
                        }

                        // if the filesize has exceeded the limit, increment and create a new file
                        else
                        {
                            // Logged when the chunk would push the current part past its limit.
                            Logger.Debug($"Iteration={iter}   Session={sessionNo}   File size reached");
                            // Name pattern server<bgwid>_session<3 digits>_<8 digits>, e.g.
                            // server2_session007_00000003.
                            string filepartid = "server"+bgwid + string.Format("_session{0,0:D3}_", sessionNo) +  string.Format( "{0,0:D8}", filePartInt);
                            // Incremented after use, so the next part gets the next number.
                            filePartInt++;
                            // The microsecond timestamp keeps names apart even when part numbers
                            // repeat across runs.
                            string timestamp = DateTime.Now.ToString("yyyyMMdd_HH-mm-ss-ffffff");
                            // The same timestamp is used in the file name.
                            Logger.Debug($"Iteration={iter}   Session={sessionNo}   File timestamp is set to {timestamp}");

                            // file is named according to the bgwid and sessionID for now to make it easier to troubleshoot. It can be changed to include iteration later on is needed
                            filepath = path + "\\" + filepartid + "_" + timestamp + ".tcp";
                            // Passes the already incremented part number; create only logs it.
                            create(filepath: filepath, path: path, bytes, bgwid, i, filePartInt);
                        }
                    }

                    // if its the first iteration, create a new file
                    else
                    {
                        // Same naming as the rollover branch, so the first part of a session is
                        // 00000000.
                        string filepartid = "server" + bgwid + string.Format("_session{0,0:D3}_", sessionNo) + string.Format("{0,0:D8}", filePartInt);
                        // Next part number for the rollover branch.
                        filePartInt++;
                        // Microsecond timestamp, the same format as in the rollover branch.
                        string timestamp = DateTime.Now.ToString("yyyyMMdd_HH-mm-ss-ffffff");
                        // Logged so the timestamp can be matched to the file name.
                        Logger.Debug($"Iteration={iter}   Session={sessionNo}   File timestamp is set to {timestamp}");
                        // Path separator is hard-coded for Windows.
                        filepath = path + "\\" + filepartid + "_" + timestamp + ".tcp";
                        // FileMode.Create truncates any existing file at this path.
                        create(filepath: filepath, path: path, bytes, bgwid, i, filePartInt);
                    }

                }

                // True only when the loop ended through the token, not through a disconnect or
                // timeout.
                if (cts.IsCancellationRequested)
                {
                    // This path does not decrement the active session count.
                    Logger.Debug($"Iteration={iter}   Session={sessionNo}   tcp server is running, cancel button pressed, cancellation pending");

                    // Close everything.
                    client.Close();

                    // cancel event
                    ev.Cancel = true;

                    // Stop the TcpListener, will be able to restart the stream again through BGW.
                    server.Stop();
                }
            }
            catch (Exception ex)
            {
                // A failed session also closes its client and is no longer counted.
                sessionCounter(bgwid: bgwid, increment: false, iter: iter);
                client.Close();

                // Label 3 carries no detail; the exception itself goes only to the log.
                uiUpdate(bgwid: bgwid,   updateLabelID: updateLabelID = 3,   updateLabelDesc: updateLabelDesc = "An exception received. Check logs for details");
                // Exception text is appended through its ToString, so the stack trace is logged
                // too.
                Logger.Error($"Iteration={iter}   An exception received." + ex);
            }

        }

        // Returns the index of the first occurrence of pattern in array, or -1 if it is not found.
        public static int IndexOfBytes(byte[] array, byte[] pattern)
        {
            // Searches the whole array; start and end are fixed rather than parameters.
            int start = 0;
            // end equals the array length, so the zero check below also covers empty arrays.
            int end = array == null ? 0 : array.Length;

            // Null or empty array or pattern returns -1 rather than throwing.
            if (array == null || array.Length == 0 ||
                pattern == null || pattern.Length == 0 || end == 0)
            {
                // Same result as no match, so callers cannot tell bad input apart from a miss.
                return -1;
            }

            // Position in array; it is moved back after a partial match fails.
            int currentIndex = start;

            // No need for math.min here but just in case default values are changed
            int searchUntil = end > 0 ? Math.Min(start + end, array.Length) : array.Length;
            // Number of pattern bytes matched so far.
            int indexInPattern = 0;
            // Match length before this byte, used to rewind after a mismatch.
            int matchingStartedAt = 0;

            // Scans every array position, moving back whenever a partial match fails.
            while (currentIndex < searchUntil)
            {
                // Saved before the comparison so a failed partial match can be rewound.
                matchingStartedAt = indexInPattern;

                // inverting `!=` condition for readability
                if (array[currentIndex] == pattern[indexInPattern])
                {
                    // One more pattern byte matched at this position.
                    indexInPattern++;
                }
                else
                {
                    // A mismatch drops the partial match.
                    indexInPattern = 0;
                }

                // If pattern has been found
                if (indexInPattern == pattern.Length)
                {
                    // Start of the match: e.g. a 3-byte pattern ending at index 7 starts at 7 - 3
                    // + 1 = 5.
                    return currentIndex - indexInPattern + 1;
                }

                // On a failed partial match, step back to one past where it began so overlapping
                // matches are not skipped.
                if (matchingStartedAt > 0 && indexInPattern == 0)
                {
                    // Start the array again
                    currentIndex = currentIndex - matchingStartedAt;
                    // Cleared before the next pass through the loop.
                    matchingStartedAt = 0;
                }
                // Moves to the next array position.
                currentIndex++;
            }

            // Scan finished without a full match.
            return -1;
        }

        /// <summary>
        /// Creates or truncates the part file and writes the first i bytes; j is only logged.
        /// </summary>
        private static void create(string filepath, string path, byte[] bytes, int bgwid, int i, int j)
        {
            // sessionNo here is the static field, the latest started session, not necessarily the
            // caller's.
            Logger.Debug($"Iteration={iter}   Session={sessionNo}   File name is set to {filepath}");
            
            // j is the already incremented part number passed in by the caller.
            Logger.Debug($"Iteration={iter}   Session={sessionNo}   " + "i= " + i + ", j= " +j + ", bgwid= " +bgwid);

            // The using block closes the file after every chunk, so each write is on disk before
            // the next read.
            using (var fs = new FileStream(filepath, FileMode.Create))
            {
                Logger.Info($"Iteration={iter}   Session={sessionNo}   Started writing buffer to {filepath}");
                Logger.Debug($"Iteration={iter}   Session={sessionNo}   " + "Buffer being written to file:");
                // Only the i bytes from the last read are written, not the whole buffer.
                fs.Write(bytes, 0, i);

                Logger.Info($"Iteration={iter}   Session={sessionNo}   Finished writing buffer to {filepath}");
            }
        
            Logger.Info($"Iteration={iter}   Session={sessionNo}   File \"{filepath}\" created");
        }

        // continue writing buffer into the current file
        private static void appened(string filepath, byte[] bytes, int bgwid, int i)
        {
            // FileMode.Append creates the file if it is missing and writes at the end.
            using (var fs = new FileStream(filepath, FileMode.Append))
            {
                Logger.Info($"Iteration={iter}   Session={sessionNo}   Started writing buffer to {filepath}");
                Logger.Debug($"Iteration={iter}   Session={sessionNo}   " + "i= " + i + ", j= , bgwid= " + bgwid);
                Logger.Debug($"Iteration={iter}   Session={sessionNo}   " + "Buffer being written to file:");
                // Writes the first i bytes only.
                fs.Write(bytes, 0, i);

                Logger.Info("Finished writing buffer to " + filepath);
            }

            Logger.Info("File \"" + filepath + "\" appended");
        }

        /// <summary>
        /// Synchronized, as sessions change the shared count from pool threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void sessionCounter(int bgwid, bool increment, int iter)
        {
            // True adds a session, false removes one.
            if (increment == true)
            {
                activeSessions++;
            }
            else
            {
                activeSessions--;
            }

            // Label 1 shows the active session count for this worker.
            uiUpdate(bgwid: bgwid, updateLabelID: updateLabelID = 1, updateLabelDesc: updateLabelDesc = activeSessions + " active session(s)");
            Logger.Info(activeSessions + " active session(s)");
        }

        /// <summary>
        /// Converts the running total into whole KB, or MB or GB to 3 decimals, e.g. 1536000 bytes
        /// shows 1.465 MB. Synchronized, as sessions add to the shared total from pool threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void uiByte(int bgwid, int i)
        {
            // appened total bytes
            totalBytes = totalBytes + i;
            // The unscaled value is kept for totals under 1024 bytes.
            ktxt = totalBytes;
            // The byte thresholds are powers of 1024: 1024, 1048576 and 1073741824.
            if (totalBytes < 1048576 && totalBytes >= 1024)
            {
                ktxt = Math.Round(totalBytes / 1024, 0);
                uiUpdate(bgwid: bgwid,   updateLabelID: updateLabelID = 4,   updateLabelDesc: updateLabelDesc = ktxt + " KB");
                Logger.Debug($"Iteration={iter}   Session={sessionNo}   Total of " + ktxt  + " KB received");
            }

            else if (totalBytes < 1073741824 && totalBytes >= 1048576)
            {
                ktxt = Math.Round(totalBytes / 1024 / 1024, 3);
                uiUpdate(bgwid: bgwid,   updateLabelID: updateLabelID = 4,   updateLabelDesc: updateLabelDesc = ktxt + " MB");
                Logger.Debug($"Iteration={iter}   Session={sessionNo}   Total of " + ktxt + " MB received");
            }

            else if (totalBytes >= 1073741824)
            {
                ktxt = Math.Round(totalBytes/1024/1024/1024, 3);
                uiUpdate(bgwid: bgwid,   updateLabelID: updateLabelID = 4,   updateLabelDesc: updateLabelDesc = ktxt + " GB");
                Logger.Debug($"Iteration={iter}   Session={sessionNo}   Total of " + ktxt + " GB received");
            }
            else
            {
                uiUpdate(bgwid: bgwid,   updateLabelID: updateLabelID = 4,   updateLabelDesc: updateLabelDesc = ktxt + " Bytes");
                Logger.Debug($"Iteration={iter}   Session={sessionNo}   Total of " + ktxt + " bytes received");
            }
        }

        /// <summary>
        /// Label code is bgwid times ten plus updateLabelID, e.g. worker 3 error gives 33; bgwid
        /// outside 1 to 4 updates nothing.
        /// </summary>
        private static void uiUpdate(int bgwid, int updateLabelID, string updateLabelDesc)
        {
            // sshn update
            if (updateLabelID == 1)
            {
                if (bgwid == 1)
                {
                    // UpdateLabel is raised with no null check, so a subscriber must be attached
                    // before any listener starts.
                    UpdateLabel(updateLabelDesc, 11);
                }
                else if (bgwid == 2)
                {
                    UpdateLabel(updateLabelDesc, 21);
                }
                else if (bgwid == 3)
                {
                    UpdateLabel(updateLabelDesc, 31);
                }
                else if (bgwid == 4)
                {
                    UpdateLabel(updateLabelDesc, 41);
                }
            }

            // update label to indicate finished
            else if (updateLabelID == 2)
            {
                if (bgwid == 1)
                {
                    UpdateLabel(updateLabelDesc, 12);
                }
                else if (bgwid == 2)
                {
                    UpdateLabel(updateLabelDesc, 22);
                }
                else if (bgwid == 3)
                {
                    UpdateLabel(updateLabelDesc, 32);
                }
                else if (bgwid == 4)
                {
                    UpdateLabel(updateLabelDesc, 42);
                }

            }

            // update label to indicate that there was an error in bgw
            else if (updateLabelID == 3)
            {
                if (bgwid == 1)
                {
                    UpdateLabel(updateLabelDesc, 13);
                }
                else if (bgwid == 2)
                {
                    UpdateLabel(updateLabelDesc, 23);
                }
                else if (bgwid == 3)
                {
                    UpdateLabel(updateLabelDesc, 33);
                }
                else if (bgwid == 4)
                {
                    UpdateLabel(updateLabelDesc, 43);
                }

            }

            // update label with byte value
            else if (updateLabelID == 4)
            {
                if (bgwid == 1)
                {
                    UpdateLabel(updateLabelDesc, 14);
                }
                else if (bgwid == 2)
                {
                    UpdateLabel(updateLabelDesc, 24);
                }
                else if (bgwid == 3)
                {
                    UpdateLabel(updateLabelDesc, 34);
                }
                else if (bgwid == 4)
                {
                    UpdateLabel(updateLabelDesc, 44);
                }

            }
        }
    }

}
