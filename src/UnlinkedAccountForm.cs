namespace YouTubeOutput
{
    /// <summary>
    /// Tells the user that the signed-in Google account has no YouTube channel yet.
    /// </summary>
    class UnlinkedAccountForm : TopMostMessageBox
    {
        public UnlinkedAccountForm()
            : base("This Google account has no YouTube channel yet. Create a channel on YouTube first, then sign in again.", "YouTube")
        {
        }
    }
}
