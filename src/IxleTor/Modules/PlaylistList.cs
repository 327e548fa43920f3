/*
 * Plain data holders: PlaylistList pairs page counters with children keyed by int, and each child
 * carries an id, class, two text lines, artwork, favourite and selected flags, and an index.
 */
using System.Collections.Generic;

namespace IxleTor.Modules
{
    public class PlaylistListChild
    {
        public string Id { get; set; }
        public string Class { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string ArtworkUri { get; set; }
        public bool FavouriteStatus { get; set; }
        public bool Selected { get; set; }
        public int Index { get; set; }
    }
    public class PlaylistList
    {
        /// <summary>
        /// Not initialized here, so it stays null until assigned.
        /// </summary>
        public Dictionary<int, PlaylistListChild> Children;
        public int CurrentPage { get; set; }
        public int MaxPage { get; set; }
        public int Total { get; set; }
    }
}
