/*
 * Builds a conversation entry and its linked assets from a dynamic object, parsing id strings into
 * Guids and copying text fields as they are. The topic constructor passes each element of the
 * source's Assets collection to the KAsset constructor, which either wraps a snapshot's ViewPoint
 * or reads a file reference. The parameterless constructors leave properties unset for callers
 * that fill them by hand.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects;

public class KConversationsItem
{
    /// <summary>
    /// Assets exposes this list without a setter, so callers add to it in place; it starts empty
    /// and stays empty when the source has no Assets.
    /// </summary>
    private readonly List<KAsset> _assets = [];

    public KConversationsItem()
    {
        return;
    }

    public KConversationsItem(dynamic topic)
    {
        // Guid.Parse throws on a null or malformed string, so a bad TopicId, Id or OwnerId stops
        // the whole construction.
        TopicId = Guid.Parse((string)topic.TopicId);
        Id = Guid.Parse((string)topic.Id);
        CreateDate = (string)topic.CreateDate;
        UpdateDate = (string)topic.UpdateDate;
        OwnerId = Guid.Parse((string)topic.OwnerId);
        OwnerName = (string)topic.OwnerName;
        OwnerUniqueId = (string)topic.OwnerUniqueId;
        ConversationBody = (string)topic.ConversationBody;

        var assets = topic.Assets;

        // A null Assets returns early with the list still empty, after every other field has been
        // set.
        if (assets == null)
        {
            return;
        }

        foreach (dynamic asset in assets)
        {
            KAsset linkedAsset = new(asset);
            Assets.Add(linkedAsset);
        }
    }

    public string? ConversationBody { get; set; }

    public Guid TopicId { get; set; }

    public Guid Id { get; set; }

    public string? CreateDate { get; set; }

    public string? UpdateDate { get; set; }

    public Guid OwnerId { get; set; }

    public string? OwnerName { get; set; }

    public string? OwnerUniqueId { get; set; }

    public List<KAsset> Assets => _assets;

    public class KAsset
    {
        public KAsset()
        {
            return;
        }

        public KAsset(dynamic asset)
        {
            // IsSnapshot picks the branch: snapshots take Id and Thumbnail from the ViewPoint and
            // leave ObjectId as Guid.Empty and Title null, while other assets parse ObjectId from
            // the same string kept in Id.
            IsSnapshot = asset.IsSnapshot;

            if (IsSnapshot)
            {
                ViewPoint viewPoint = new(asset.ViewPoint);
                ViewPoint = viewPoint;
                Id = viewPoint.Id!;
                Thumbnail = viewPoint.ImageDataUrl;

                return;
            }

            Id = (string)asset.ObjectId;
            ObjectId = Guid.Parse(Id);
            Title = (string)asset.FileName;
            // A null or empty ThumbnailUrl becomes the literal "DEFAULT", so a file asset's
            // Thumbnail is never empty.
            Thumbnail = string.IsNullOrEmpty((string)asset.ThumbnailUrl) ? "DEFAULT" : (string)asset.ThumbnailUrl;
        }

        public string Id { get; set; }

        public Guid ObjectId { get; set; }

        public string? FamilyCode { get; set; }

        public string? Name { get; set; }

        public string? CreationDate { get; set; }

        public string? UpdateDate { get; set; }

        public string? CreatedBy { get; set; }

        public string? Owner { get; set; }

        public string? Thumbnail { get; set; }

        public string? Title { get; set; }

        public string? FileExtension { get; set; }

        public ViewPoint? ViewPoint { get; set; }

        public bool IsSnapshot { get; set; }
    }

    /// <summary>
    /// Holds a snapshot's caption, id, image data URL, type and view data as strings; KAsset reuses
    /// its Id and ImageDataUrl.
    /// </summary>
    public class ViewPoint
    {
        public ViewPoint(dynamic viewPoint)
        {
            Caption = (string)viewPoint.Caption;
            Id = (string)viewPoint.Id;
            ImageDataUrl = (string)viewPoint.ImageDataUrl;
            Type = (string)viewPoint.Type;
            ViewPointData = viewPoint.ViewPointData;
        }

        public string Caption { get; set; }

        public string Id { get; set; }

        public string? ImageDataUrl { get; set; }

        public string? Type { get; set; }

        public string? ViewPointData { get; set; }
    }
}
