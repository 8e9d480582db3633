/*
 * Splits the text one client sends into packets and passes each one, by its first word, to static
 * methods in Handler or ChatHandler. Each packet starts with four decimal digits giving the length
 * of the body after them. The body's first space-separated word selects the case, and each case
 * cuts its arguments out of the body by spaces or slashes. Text left after one body is handled by
 * a recursive call for the same client. An exception in any step, including one thrown by a
 * handler, is logged and disconnects the client.
 */
using System;
using Ion.Core;
using Ion.Storage;
using Ion.Users;

namespace Ion.Net
{
    class MobilesPackets
    {
        /// <summary>
        /// Returns true when the input is only buffered or when the first packet's command word is
        /// recognised, and false for an unknown word or after an exception; results of packets
        /// handled later in the same read are not returned.
        /// </summary>
        public bool handle(string packet, TcpClient client)
        {
            try
            {
                // One read may end inside a packet or hold several; a part that is not yet a whole
                // packet waits in client.pending for the next read.
                packet = client.pending + packet;
                client.pending = "";
                // Example: "0007CHAT hi0006GOAWAY" gives packetLength 7, body "CHAT hi" and next
                // "0006GOAWAY". Under four characters counts as length 0, so the check below
                // buffers it; a header that is not digits makes Convert throw, which disconnects.
                int packetLength = packet.Length < 4 ? 0 : Convert.ToInt32(packet.Substring(0, 4));
                if (packet.Length < 4 + packetLength)
                {
                    // The whole text, header included, is stored so the next read can be joined to
                    // it and parsed again from the start.
                    client.pending = packet;
                    return true;
                }
                string next = packet.Substring(4 + packetLength);
                packet = packet.Substring(4, packetLength);
                string packetName = packet.Split(' ')[0];
                bool known = true;
                // Prints the size of Handler.clientObjects to the console for every packet parsed.
                Console.WriteLine("C>" + Handler.clientObjects.Count);
                // Only the command word is upper-cased, so "chat" and "CHAT" match the same case
                // while the arguments keep their case.
                switch (packetName.ToUpper())
                {
                    case "VERSIONCHECK":
                        Handler.versioncheck(packet.Split(' ')[1], client);
                        break;
                    case "LOGIN":
                        Handler.login(packet, client);
                        break;
                    // These commands are accepted but do nothing, and known stays true.
                    case "KEYENCRYPTED":
                        break;
                    case "CLIENTIP":
                        break;
                    case "UNIQUEMACHINEID":
                        break;
                    case "GETADFORME":
                        break;
                    case "INFORETRIEVE":
                        // The second and third words are each passed through Cleaner.String before
                        // use.
                        Handler.inforetrieve(Cleaner.String(packet.Split(' ')[1]), Cleaner.String(packet.Split(' ')[2]), client);
                        break;
                    case "INITUNITLISTENER":
                        Handler.initunitlistener(client);
                        break;
                    case "SEARCHBUSYFLATS":
                        Handler.searchbusyflats(client);
                        break;
                    case "GETCREDITS":
                        Handler.getcredits(client);
                        break;
                    case "APPROVENAME":
                        Handler.approvename(client);
                        break;
                    case "UPDATE":
                        Handler.update(packet, client); // user appearance code update
                        break;
                    case "SEARCHFLATFORUSER":
                        // Slash-separated commands take the text after the first slash; a body
                        // with no slash throws here.
                        Handler.searchflatforuser(packet.Split('/')[1], client);
                        break;
                    case "UINFO_MATCH":
                        Handler.uinfo_match(packet.Split('/')[1], client);
                        break;
                    case "GETFLATINFO":
                        Handler.getflatinfo(client);
                        break;
                    case "DELETEFLAT":
                        Handler.deleteflat(packet.Split('/')[1], client);
                        break;
                    case "GET_FAVORITE_ROOMS":
                        Handler.get_favorite_rooms(packet.Split(' ')[1], client);
                        break;
                    case "ADD_FAVORITE_ROOM":
                        Handler.add_favorite_rooms(packet.Split(' ')[1], client);
                        break;
                    case "DEL_FAVORITE_ROOM":
                        Handler.del_favorite_rooms(packet.Split(' ')[1], client);
                        break;
                    case "SEARCHFLAT":
                        Handler.searchflat(packet.Split('/')[1], client);
                        break;
                    case "TRYFLAT":// ask for doorbell
                        Handler.tryflat(packet, client);
                        break;
                    case "GOTOFLAT":// enter room
                        Handler.gotoflat(packet.Split('/')[1], client);
                        break;
                    case "CHAT":// user chat
                        // Substring(5) drops "CHAT " so "CHAT hi" passes "hi"; a bare "CHAT" body
                        // is too short and throws. SHOUT and WHISPER below cut 6 and 8 characters
                        // the same way.
                        ChatHandler.chat(packet.Substring(5), client);
                        break;
                    case "SHOUT":// screaming in the room
                        ChatHandler.shout(packet.Substring(6), client);
                        break;
                    case "WHISPER":// secret chat
                        ChatHandler.whisper(packet.Substring(8), client);
                        break;
                    case "STATUSOK":// answer on status request
                        Handler.statusok(client);
                        break;
                    case "MOVE":// walking
                        // Both coordinates must parse as integers, or int.Parse throws and the
                        // client is disconnected.
                        Handler.move(int.Parse(packet.Split(' ')[1]), int.Parse(packet.Split(' ')[2]), client);
                        break;
                    case "LOOKTO":// head turning
                        Handler.lookto(int.Parse(packet.Split(' ')[1]), int.Parse(packet.Split(' ')[2]), client);
                        break;
                    case "GOAWAY":// walking outside the room
                        Handler.goaway(client);
                        break;
                    case "DANCE":
                        Handler.dance(client);
                        break;
                    case "STOP":
                        Handler.stop(packet.Split(' ')[1].ToUpper(), client);
                        break;
                    case "GETORDERINFO":
                        // Uses the third space-separated word, not the second.
                        Handler.getorderinfo(packet.Split(' ')[2], client);
                        break;
                    case "GETSTRIP":
                        Handler.getstrip(packet.Split(' ')[1], client);
                        break;
                    case "PURCHASE":
                        // Passes the second and third slash fields.
                        Handler.purchase(packet.Split('/')[1], packet.Split('/')[2], client);
                        break;
                    case "CREATEFLAT":
                        // Passes slash fields 2 to 4 and skips field 1.
                        Handler.createflat(packet.Split('/')[2], packet.Split('/')[3], packet.Split('/')[4], client);
                        break;
                    case "MESSENGERINIT":
                        Handler.messengerinit(client);
                        break;
                    case "MESSENGER_REQUESTBUDDY":
                        // The name is cut at the first carriage return, if there is one.
                        Handler.messenger_requestbuddy(packet.Split(' ')[1].Split('\r')[0], client);
                        break;
                    case "MESSENGER_ACCEPTBUDDY":
                        Handler.messenger_acceptbuddy(packet.Split(' ')[1], client);
                        break;
                    case "MESSENGER_DECLINEBUDDY":
                        Handler.messenger_declinebuddy(packet.Split(' ')[1], client);
                        break;
                    default:
                        // An unknown command is skipped, but any text after it is still handled.
                        known = false;
                        break;
                }
                // Each further packet in the same read adds one level of recursion.
                if (next != "")
                    handle(next, client);
                return known;
            }
            catch (Exception e)
            {
                IonEnvironment.getLog().WriteError("MobilesPackets->Exception : " + e.GetBaseException() + "XX" + e.TargetSite);
                client.Disconnect();
                return false;
            }
        }
    }
}
