/*
 * Defines one loaded page of an Airable listing and the child entries shown in it. The child
 * entries are keyed by an int.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IxleTor.Modules
{
    public class AirableListChild
    {
        public string Id { get; set; }
        public string Class { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ArtworkUri { get; set; }
        public bool FavouriteStatus { get; set; }
        public string Type { get; set; }
        public int Index { get; set; }
    }
    public class AirableList
    {
        public string Id { get; set; }
        public RequestType Type { get; set; }
        /// <summary>
        /// Children is a public field rather than a property, and it stays null until a caller
        /// assigns a dictionary.
        /// </summary>
        public Dictionary<int, AirableListChild> Children;
        public int CurrentPage { get; set; }
        public int MaxPage { get; set; }
        public int Total { get; set; }
    }

}
