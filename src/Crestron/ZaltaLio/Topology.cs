using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    /// <summary>
    /// Holds rooms by name and builds a flat room list. Indentation 1 is a lead room, 2 a member or
    /// stream under it, and 3 a zone of that stream.
    /// </summary>
    public class Topology
    {
        // Variables
        private Log log;
        private JObject state = new JObject();
        private readonly Dictionary<string, TopologyRoom> topology = new Dictionary<string, TopologyRoom>();
        private readonly List<RoomListItem> roomList = new List<RoomListItem>();
        private readonly Dictionary<string, List<string>> kustomStreams = new Dictionary<string, List<string>>();
        private readonly List<string> allKustomZones = new List<string>();
        // Constructor
        public Topology()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Topology");
        }

        /// <summary>
        /// Returns false only when input deeply equals the stored state. Otherwise it stores the
        /// input and rebuilds the room map. ParseTopology must then be called to rebuild the list.
        /// </summary>
        public bool CheckForNewState(JObject input)
        {
            if (state == null) return true;
            if (JToken.DeepEquals(input, state)) return false;
            state = input;
            topology.Clear();
            // Needs data.rooms to be present. Two rooms with the same name make Add throw, leaving
            // the map part-filled.
            foreach (var entry in state["data"]["rooms"].ToObject<List<TopologyRoom>>()) topology.Add(entry.name, entry);
            return true;
        }

        // standard kustom zones have static zone receivers
        public void ParseTopology()
        {
            roomList.Clear();
            kustomStreams.Clear();
            allKustomZones.Clear();

            // Iterate through the topology once to find all KustomZone rooms to streamers
            // This allows us to add in zones that only appear in the /zone_uri list to a kustomstreams zone
            for (var i = 0; i < topology.Count; i++)
            {
                var entry = topology.ElementAt(i).Value;
                // Only rooms with static zone receivers become stream leads in kustomStreams.
                if (entry.StaticZoneReceivers.Count == 0) continue;
                var emptyStreamList = new List<string>();
                for (var j = 0; j < entry.StaticZoneReceivers.Count; j++)
                {
                    var stream = entry.StaticZoneReceivers[j];
                    // Each zone appears once in allKustomZones, even when several streams share
                    // it.
                    if (!allKustomZones.Contains(stream)) { allKustomZones.Add(stream); }
                    emptyStreamList.Add(stream);      
                }

                var lead = entry.name;
                kustomStreams.Add(lead, emptyStreamList);
            }

            //Create a dictionary of Room vs all listeners
            //If the listener is a KustomRoom no not add to the list
            var roomListenersDictionary = new Dictionary<string, List<string>>();
            var allListeners = new List<string>();
            for (var i = 0; i < topology.Count; i++)
            {
                var entry = topology.ElementAt(i).Value;
                var numberOfReceivers = entry.Listeners.Count;
                var roomListeners = new List<string>();
                for (var j = 0; j < numberOfReceivers; j++)
                {
                    var receiver = entry.Listeners[j];
                    // Kustom zones are left out of listeners, so they appear only under their
                    // stream.
                    if (allKustomZones.Contains(receiver)) continue;
                    roomListeners.Add(receiver);
                    allListeners.Add(receiver);
                }
                roomListenersDictionary.Add(entry.name, roomListeners);
            }

            //Get a list of RoomNames (not including Kustom Rooms) that are not listeners themselves
            var leadRooms = new List<string>();
            for(var i = 0; i < roomListenersDictionary.Count; i++)
            {
                var room = roomListenersDictionary.ElementAt(i).Key;
                // A lead room is neither a kustom zone nor a listener of another room. A stream
                // lead can still be a lead room.
                if (allKustomZones.Contains(room) || allListeners.Contains(room)) continue;
                leadRooms.Add(room);
            }

            //Create room list structure
            for (var i=0; i<leadRooms.Count; i++)
            {
                var roomName = leadRooms[i];

                //Add Lead Room Status Item
                var roomStatus = new RoomListItem(roomName, topology[roomName].udn, 1, false);
                roomList.Add(roomStatus);

                //Now deal with room relationships appropriately - no listeners condition first
                if (roomListenersDictionary[roomName].Count == 0)
                {
                    // if the leadroom has null listeners, it is the streamer for itself, so no lead room | listed room status items
                    if(kustomStreams.ContainsKey(roomName))
                    {
                        // Add all the children for the streamer item
                        for(var j = 0; j<kustomStreams[roomName].Count; j++)
                        {
                            var unlistedReceiver = kustomStreams[roomName][j];
                            // Throws if a static receiver is not itself a room in the topology.
                            // The same applies at every topology lookup below.
                            var roomStatusUnlistedReceiver = new RoomListItem(unlistedReceiver, topology[unlistedReceiver].udn, 2, true);
                            roomList.Add(roomStatusUnlistedReceiver);
                        }
                    }
                } 
                else
                {
                    //now we have guaranteed length of one or more for the receivers
                    //Check first to see if the leadroom is a streamer
                    if (kustomStreams.ContainsKey(roomName))
                    {
                        // Flags the level-1 item added just above for this room.
                        roomList[roomList.Count - 1].isRoomStreamGroupLead = true;

                        //Unlisted receiver has room name = lead stream name
                        //Add the listed receiver name - requires lead arrow to remain
                        var roomStatusUnlistedReceiver = new RoomListItem(roomName, topology[roomName].udn, 2, true)
                        {
                            isRepeatedStream = true
                        };
                        roomList.Add(roomStatusUnlistedReceiver);

                        // Add all the children for the streamer item
                        for(var k = 0; k< kustomStreams[roomName].Count; k++)
                        {
                            var unlistedReceiver = kustomStreams[roomName][k];
                            var roomStatusUnlistedReceiver2 = new RoomListItem(unlistedReceiver, topology[unlistedReceiver].udn, 3, true);
                            roomList.Add(roomStatusUnlistedReceiver2);
                        }

                    }

                    //Now check each receiver to see if it is a streamer
                    //Create a list of the receivers that are not streamers
                    //Add them to the unlistedReceiversNonStreamers list
                    List<string> unlistedReceiversNonStreamers = new List<string>();
                    for(var k = 0; k < roomListenersDictionary[roomName].Count; k++)
                    {
                        var receiver = roomListenersDictionary[roomName][k];

                        // Members that have their own streams are listed first, with their zones
                        // at level 3. Plain members are collected and appended after all stream
                        // groups.
                        if(kustomStreams.ContainsKey(receiver))
                        {
                            //Add the lead receiver
                            var roomStatusUnlistedReceiver = new RoomListItem(receiver, topology[receiver].udn, 2, true);
                            roomList.Add(roomStatusUnlistedReceiver);

                            //Add all the children for the streamer item
                            for(var l = 0; l < kustomStreams[receiver].Count; l++)
                            {
                                var unlistedReceiver = kustomStreams[receiver][l];
                                var roomStatusUnlistedReceiver2 = new RoomListItem(unlistedReceiver, topology[unlistedReceiver].udn, 3, true);
                                roomList.Add(roomStatusUnlistedReceiver2);
                            }
                        }
                        else
                        {
                            unlistedReceiversNonStreamers.Add(receiver);
                        }
                    }

                    //Executing these together allows non streamers to be listed for a room regardless of the streamer list being first or not
                    for(var k = 0; k < unlistedReceiversNonStreamers.Count; k++)
                    {
                        var receiver = unlistedReceiversNonStreamers[k];
                        var roomStatusUnlistedReceiver = new RoomListItem(receiver, topology[receiver].udn, 2, true);
                        roomList.Add(roomStatusUnlistedReceiver);
                    }
                }
            }
            //Count all listed items within listed rooms, going from zero to n + 1 items
            //Do not include streamers who have their own streams or other room items who are streamers
            for(var k = 0; k < roomList.Count; k++)
            {
                //We only care about the lead rooms
                if(roomList[k].indentation == 1)
                {
                    //Start with a count of 0
                    var totalListenerCount = 0;
                    var previousIndent = 0;
                    for (var j = k+1; j < roomList.Count; j++)
                    {
                        var indent = roomList[j].indentation;

                        //Check for streamer having a child at +2
                        //Always a speaker/listener/ and there cannot be zero... minimally a streamer always has a listed item, or else it would not be a lead room
                        if(indent == 3 && indent == previousIndent + 1)
                        {
                            totalListenerCount--;
                        }

                        //If the indentation level is 1 at any time, we have completed the count for this room
                        if (indent == 1) {break;}

                        previousIndent = indent;
                        //Every other indentation level corresponds to being a listener
                        //Have to take care when a streamer has listeners (+1), and listeners (+2), as these need to be ignored 
                        //as a completely new room is not being listed
                        totalListenerCount++;
                    }
                    //Assign the value to the lead room item
                    roomList[k].numberOfListeners = totalListenerCount;
                }
            }

            if (log != null) log.Print("Finished parsing topology");
        }

        public int RoomListItemsCount()
        {
            return roomList.Count;
        }

        public string GetRoomListItemName(int index)
        {
            return roomList[index].room;
        }

        public string GetRoomListItemUdn(int index)
        {
            return roomList[index].udn;
        }

        public int GetRoomListItemIndentationLevel(int index)
        {
            return roomList[index].indentation;
        }

        public bool IsRoomListItemStreamGroupLead(int index)
        {
            return roomList[index].isRoomStreamGroupLead;
        }

        public bool IsRoomListItemListening(int index)
        {
            return roomList[index].isRoomListening;
        }

        public bool IsRoomListItemRepeatedStream(int index)
        {
            return roomList[index].isRepeatedStream;
        }

        public int GetRoomListItemNumberOfListeners(int index)
        {
            return roomList[index].numberOfListeners;
        }

        /// <summary>
        /// Searches the built list, so it is only meaningful after ParseTopology. Returns -1 if the
        /// udn is not found.
        /// </summary>
        public int GetRoomListItemIndexFromUdn(string udn)
        {
            for(int i = 0; i< roomList.Count; i++)
            {
                if(GetRoomListItemUdn(i) == udn)
                {
                    return i;
                }
            }
            return -1;
        }



        public bool IsRoomKustomStream(string roomName)
        {
            return kustomStreams.Keys.Contains(roomName);
        }

        public bool IsRoomKustomZone(string roomName)
        {
            return allKustomZones.Contains(roomName);
        }

        public int Count()
        {
            return topology.Count();
        }

        public string GetName(int index)
        {
            // The index is a position in the room map's enumeration. An index out of range throws.
            return topology.ElementAt(index).Value.name;
        }

        public string GetUdn(string roomName)
        {
            return topology[roomName].udn;
        }

        public string GetUdn(int index)
        {
            return topology.ElementAt(index).Value.udn;
        }

        public string GetLocation(string roomName)
        {
            return topology[roomName].Location;
        }

        public string GetLocation(int index)
        {
            return topology.ElementAt(index).Value.Location;
        }

        public bool ContainsRoomName(string roomName)
        {
            return topology.Keys.Contains(roomName);
        }

        public bool ContainsUdn(string udn)
        {
            for (var i = 0; i < topology.Count; i++)
                if (GetUdn(i) == udn) return true;
            return false;
        }

        /// <summary>
        /// Returns the first room whose Location equals the address, or null.
        /// </summary>
        public string GetRoomNameFromAddress(string ipAddress)
        {
            for (var i = 0; i < topology.Count; i++)
                if (GetLocation(i) == ipAddress) return GetName(i);
            return null;
        }

        public int GetRoomIndexFromUdn(string udn)
        {
            for (var i = 0; i < topology.Count; i++)
                if (GetUdn(i) == udn) return i;
            return -1;
        }

        public int GetRoomIndexFromRoomName(string roomName)
        {
            for (var i = 0; i < topology.Count; i++)
                if (GetName(i) == roomName) return i;
            return -1;
        }

        /// <summary>
        /// One row of the built room list. The constructor always starts with no stream lead, no
        /// repeat and no listeners; ParseTopology fills these in later.
        /// </summary>
        private class RoomListItem
        {
            public string room;
            public string udn;
            public int indentation;
            public bool isRoomStreamGroupLead;
            public bool isRoomListening;
            public bool isRepeatedStream;
            public int numberOfListeners;
            public RoomListItem(string Room, string Udn, int Indentation, bool IsRoomListening)
            {
                room = Room;
                udn = Udn;
                indentation = Indentation;
                isRoomStreamGroupLead = false;
                isRoomListening = IsRoomListening;
                isRepeatedStream = false;
                numberOfListeners = 0;
            }
        }


        /// <summary>
        /// ToObject fills these fields by name, case-insensitively by default, so renaming a field
        /// changes which JSON key is read.
        /// </summary>
        private class TopologyRoom
        {
            public string name = "";
            public string udn = "";
            public string Location = "";
            public List<string> StaticZoneReceivers = new List<string>();
            public List<string> Listeners = new List<string>();
        }
    }
}
