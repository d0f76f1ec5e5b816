using System;
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Assets and TopicItems have no setters, so callers fill them by adding to the lists held from
    /// construction.
    /// </summary>
    public class KConversationsTopic
    {
        /// <summary>
        /// The Id of the topic
        /// </summary>
        public Guid Id { get; set; } 

        /// <summary>
        /// the date and time that the topic was created
        /// </summary>
        public DateTime CreateDate { get; set; } 

        /// <summary>
        /// The date and time that the topic was last updated
        /// </summary>
        public DateTime UpdateDate { get; set; } 

        /// <summary>
        /// Whether or not the topic is owned by the user making the request
        /// </summary>
        public bool IsOwnedByRequestor { get; set; }

        /// <summary>
        /// the Id of the item that the topic was created for
        /// </summary>
        public Guid OwnerId { get; set; }

        /// <summary>
        /// The Name of the item that the topic was created for
        /// </summary>
        public string OwnerName { get; set; } 

        /// <summary>
        /// The Unique Identifier of the item that the topic was created for
        /// </summary>
        public string OwnerUniqueId { get; set; }

        /// <summary>
        /// The body/summary/description/purpose of the topic
        /// </summary>
        public string ConversationBody { get; set; }

        /// <summary>
        /// The list of assets in the conversation
        /// </summary>
        public List<KConversationsItem.KAsset> Assets { get { return _assets; } }

        /// <summary>
        /// The inner items (submission messages or responses)
        /// </summary>
        public List<KConversationsItem> TopicItems { get { return _topicItem; } }

        /// <summary>
        /// internal list of assets
        /// </summary>
        private List<KConversationsItem.KAsset> _assets = new List<KConversationsItem.KAsset>();

        /// <summary>
        /// internal holder of topic items
        /// </summary>
        private List<KConversationsItem> _topicItem = new List<KConversationsItem>();

        /// <summary>
        /// parseless constructor
        /// </summary>
        public KConversationsTopic() { }

        /// <summary>
        /// parsing constructor
        /// </summary>
        public KConversationsTopic(dynamic topic)
        {
            // Id and OwnerId go through Guid.Parse, so a null or malformed value throws and the
            // whole topic fails to build; there is no fallback to an empty id.
            Id = Guid.Parse((string)topic.Id);
            // Convert.ToDateTime on a null string gives DateTime.MinValue rather than throwing,
            // while unparseable text throws; parsing follows the current culture.
            CreateDate = Convert.ToDateTime((string)topic.CreateDate);
            UpdateDate = Convert.ToDateTime((string)topic.UpdateDate);
            OwnerId = Guid.Parse((string)topic.OwnerId);
            OwnerName = (string)topic.OwnerName;
            OwnerUniqueId = (string)topic.OwnerUniqueId;
            ConversationBody = (string)topic.ConversationBody;

            var assets = topic.Assets;

            // A null list is skipped so the collection stays empty rather than null; readers of
            // Assets and TopicItems can rely on a list always being present.
            if (assets != null) 
            { 
                foreach(var asset in assets) 
                {
                    var convItem = new KConversationsItem.KAsset(asset);
                    Assets.Add(convItem);
                }
            }


            var items = topic.TopicItems;

            if (items != null)
            {
                foreach (var item in items)
                {
                    // Each entry is handed on still dynamic, so parsing rules for items live in
                    // KConversationsItem.
                    var topicItem = new KConversationsItem(item);
                    TopicItems.Add(topicItem);
                }
            }
            // The cast runs after both lists are filled, so a missing or non-boolean flag throws
            // only after the assets and items have already been parsed, and no topic is produced.
            IsOwnedByRequestor = (bool)topic.IsOwnedByRequestor;
        }
    }
}
