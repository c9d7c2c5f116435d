namespace GarlaVia.Mobile
{
    /// <summary>
    /// Common shape of items shown in UI lists.
    /// </summary>
    public interface IUIListItem
    {
        /// <summary>
        /// Gets the item id
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets a unique update id
        /// Used to check if an item should be updated in lists
        /// </summary>
        string UpdateId { get; }

        /// <summary>
        /// Gets the type of ItemDescription
        /// </summary>
        string UIItemType { get; }

        /// <summary>
        /// Gets the ItemTitle
        /// </summary>
        string UITitle { get; }

        /// <summary>
        /// Gets the ItemText
        /// </summary>
        string UIText { get; }

        /// <summary>
        /// Gets the ItemIcon
        /// </summary>
        string UIIcon { get; }

        /// <summary>
        /// Gets the ItemColor
        /// </summary>
        string UIColor { get; }

        /// <summary>
        /// Gets the ItemAction
        /// </summary>
        string UIAction { get; }

        /// <summary>
        /// Gets and sets the SelectedState
        /// </summary>
        bool UISelectedState { get; set; }
    }
}
