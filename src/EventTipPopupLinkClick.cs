namespace Library {
	/// <summary>@en
	/// Handler for a click on a link inside the Tip Popup
	/// </summary>
	public delegate void EventTipPopupLinkClick(string link);
}
