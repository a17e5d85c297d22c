namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Category of scanned data. The declaration order is the order in which the old PC lists the
    /// categories to the new PC.
    /// </summary>
    public enum CoreCategoryType
    {
        Unknown = 0,
        Settings,
        SystemSettings = Settings,
        Applications,
        RecentItem,
        MyDocuments,
        Documents = MyDocuments,
        MyPicture,
        Pictures = MyPicture,
        MyMusic,
        MyVideo,
        Desktop,
        Downloads,
        Favorites,
        FileList,
        RetrievedFile,
        DesktopFile,
        AppData,
        LocalAppData,
        OtherData,
        Browser,
        EmailData,
        EmailAccount,
        EmailSetting
    }
}
