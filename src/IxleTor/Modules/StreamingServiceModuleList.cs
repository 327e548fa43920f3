/*
 * Plain data holders for streaming pages: browse containers, a genres level with its JSON, one row
 * type shared by every list, three list types keyed by int, and the item shown on the actions
 * page. They carry no logic. ListChild's FavouriteStatus is a plain bool, while BrowseList,
 * CollectionList and ActionItem use bool?. In the collection path, null turns the favourite
 * control off.
 */
using System;
using System.Collections.Generic;

namespace IxleTor.Modules
{


    public class BrowseContainer
    {
        /// <summary>
        /// All three fields default to "" rather than null.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Class = "";
    }

    public class GenresLevel
    {
        /// <summary>
        /// Null until assigned; SelectedName defaults to "".
        /// </summary>
        public Newtonsoft.Json.Linq.JObject JsonObject;
        public string SelectedName = "";
    }

    public class ListChild
    {
        public string Id { get; set; }
        public string Class { get; set; }
        public string Name { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string ArtworkUri { get; set; }
        /// <summary>
        /// Non-nullable, so the single-row actions path always offers a favourite toggle.
        /// </summary>
        public bool FavouriteStatus { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Copied into ActionItem.Index when a row opens the actions page.
        /// </summary>
        public int Index { get; set; }
    }

    public class BrowseList
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public bool? FavouriteStatus { get; set; }
        public int CurrentPage { get; set; }
        public int MaxPage { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Not initialized, so it is null until assigned. BrowseListAction reads it by key val - 1,
        /// so keys are expected to start at 0.
        /// </summary>
        public Dictionary<int, ListChild> Children;
    }

    public class SearchList
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public int CurrentPage { get; set; }
        public int MaxPage { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Also null until assigned; SearchListAction reads it the same way as the browse list.
        /// </summary>
        public Dictionary<int, ListChild> Children;
    }

    public class CollectionList
    {
        public string Name { get; set; }
        public string Line2 { get; set; }
        public string ArtworkUri { get; set; }
        /// <summary>
        /// Null here turns off the favourite control on the actions page for this collection.
        /// </summary>
        public bool? FavouriteStatus { get; set; }
        public string Id { get; set; }
        public int CurrentPage { get; set; }
        public int MaxPage { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Null until assigned; nothing shown reads it by key.
        /// </summary>
        public Dictionary<int, ListChild> Children;
    }

    public class ActionItem
    {
        public string Id { get; set; }
        public bool? FavouriteStatus { get; set; }
        /// <summary>
        /// Holds the row's own Source for single rows, or "browse.activelist" or
        /// "collection.activelist" for whole lists.
        /// </summary>
        public string Source { get; set; }
        public int Index { get; set; }
    }
}
