//------------------------------------------------------------------------------
// The strongly typed class of AppResources.resx, in the form its generator gives.
//------------------------------------------------------------------------------

namespace PocketFtpServer.Resources {
    using System.Globalization;
    using System.Resources;

    public class AppResources {
        static ResourceManager resourceMan;

        public static ResourceManager ResourceManager {
            get { return resourceMan ?? (resourceMan = new ResourceManager("PocketFtpServer.Resources.AppResources", typeof(AppResources).Assembly)); }
        }

        public static CultureInfo Culture { get; set; }

        public static string lbl_archive { get { return ResourceManager.GetString("lbl_archive", Culture); } }
        public static string lbl_confirmation { get { return ResourceManager.GetString("lbl_confirmation", Culture); } }
        public static string lbl_creatingnew { get { return ResourceManager.GetString("lbl_creatingnew", Culture); } }
        public static string lbl_editname { get { return ResourceManager.GetString("lbl_editname", Culture); } }
        public static string lbl_enter_name { get { return ResourceManager.GetString("lbl_enter_name", Culture); } }
        public static string lbl_newdoc { get { return ResourceManager.GetString("lbl_newdoc", Culture); } }
        public static string lbl_newexcel { get { return ResourceManager.GetString("lbl_newexcel", Culture); } }
        public static string lbl_newfile { get { return ResourceManager.GetString("lbl_newfile", Culture); } }
        public static string mes_are_you_sure_withname { get { return ResourceManager.GetString("mes_are_you_sure_withname", Culture); } }
        public static string mes_deleting { get { return ResourceManager.GetString("mes_deleting", Culture); } }
        public static string mess_entercorrectname { get { return ResourceManager.GetString("mess_entercorrectname", Culture); } }
        public static string msg_cannotcreatearchive { get { return ResourceManager.GetString("msg_cannotcreatearchive", Culture); } }
        public static string txt_Abort { get { return ResourceManager.GetString("txt_Abort", Culture); } }
        public static string txt_ab_cleardownloaded { get { return ResourceManager.GetString("txt_ab_cleardownloaded", Culture); } }
        public static string txt_ab_fillfromfile { get { return ResourceManager.GetString("txt_ab_fillfromfile", Culture); } }
        public static string txt_ab_new { get { return ResourceManager.GetString("txt_ab_new", Culture); } }
        public static string txt_ab_save { get { return ResourceManager.GetString("txt_ab_save", Culture); } }
        public static string txt_ab_startall { get { return ResourceManager.GetString("txt_ab_startall", Culture); } }
        public static string txt_ab_stopall { get { return ResourceManager.GetString("txt_ab_stopall", Culture); } }
        public static string txt_about { get { return ResourceManager.GetString("txt_about", Culture); } }
        public static string txt_addprovider { get { return ResourceManager.GetString("txt_addprovider", Culture); } }
        public static string txt_arc_NoDirectFileCreate { get { return ResourceManager.GetString("txt_arc_NoDirectFileCreate", Culture); } }
        public static string txt_Authorizing { get { return ResourceManager.GetString("txt_Authorizing", Culture); } }
        public static string txt_ays_DeleteFile { get { return ResourceManager.GetString("txt_ays_DeleteFile", Culture); } }
        public static string txt_ays_DeleteFolder { get { return ResourceManager.GetString("txt_ays_DeleteFolder", Culture); } }
        public static string txt_bt_maxpacketsize { get { return ResourceManager.GetString("txt_bt_maxpacketsize", Culture); } }
        public static string txt_cancel { get { return ResourceManager.GetString("txt_cancel", Culture); } }
        public static string txt_CannotCompressFromHere { get { return ResourceManager.GetString("txt_CannotCompressFromHere", Culture); } }
        public static string txt_CannotSavePhoto { get { return ResourceManager.GetString("txt_CannotSavePhoto", Culture); } }
        public static string txt_CheckingFolders { get { return ResourceManager.GetString("txt_CheckingFolders", Culture); } }
        public static string txt_Close { get { return ResourceManager.GetString("txt_Close", Culture); } }
        public static string txt_Compressing { get { return ResourceManager.GetString("txt_Compressing", Culture); } }
        public static string txt_CompressNotSupportedFromHere { get { return ResourceManager.GetString("txt_CompressNotSupportedFromHere", Culture); } }
        public static string txt_confirmation { get { return ResourceManager.GetString("txt_confirmation", Culture); } }
        public static string txt_Connected { get { return ResourceManager.GetString("txt_Connected", Culture); } }
        public static string txt_Connecting { get { return ResourceManager.GetString("txt_Connecting", Culture); } }
        public static string txt_connectionunsuccessfu { get { return ResourceManager.GetString("txt_connectionunsuccessfu", Culture); } }
        public static string txt_CopyIsNotSupportedHere { get { return ResourceManager.GetString("txt_CopyIsNotSupportedHere", Culture); } }
        public static string txt_CopyOperationIsNotSupported { get { return ResourceManager.GetString("txt_CopyOperationIsNotSupported", Culture); } }
        public static string txt_CreateFoldersNotSupportedHere { get { return ResourceManager.GetString("txt_CreateFoldersNotSupportedHere", Culture); } }
        public static string txt_CutOperationIsNotSupported { get { return ResourceManager.GetString("txt_CutOperationIsNotSupported", Culture); } }
        public static string txt_Date { get { return ResourceManager.GetString("txt_Date", Culture); } }
        public static string txt_Decompressing { get { return ResourceManager.GetString("txt_Decompressing", Culture); } }
        public static string txt_DeleteFileAndFolders { get { return ResourceManager.GetString("txt_DeleteFileAndFolders", Culture); } }
        public static string txt_DeleteFilesAfterCompressing { get { return ResourceManager.GetString("txt_DeleteFilesAfterCompressing", Culture); } }
        public static string txt_DeleteNotSupported { get { return ResourceManager.GetString("txt_DeleteNotSupported", Culture); } }
        public static string txt_DeleteSelectedJob { get { return ResourceManager.GetString("txt_DeleteSelectedJob", Culture); } }
        public static string txt_Deleting { get { return ResourceManager.GetString("txt_Deleting", Culture); } }
        public static string txt_DestFolderIsSubfolderOfSource { get { return ResourceManager.GetString("txt_DestFolderIsSubfolderOfSource", Culture); } }
        public static string txt_DirectVideoNotSupported { get { return ResourceManager.GetString("txt_DirectVideoNotSupported", Culture); } }
        public static string txt_DissabledByScheduler { get { return ResourceManager.GetString("txt_DissabledByScheduler", Culture); } }
        public static string txt_Done { get { return ResourceManager.GetString("txt_Done", Culture); } }
        public static string txt_DoNoAskMeAgain { get { return ResourceManager.GetString("txt_DoNoAskMeAgain", Culture); } }
        public static string txt_DoNotShowAgain { get { return ResourceManager.GetString("txt_DoNotShowAgain", Culture); } }
        public static string txt_download_url { get { return ResourceManager.GetString("txt_download_url", Culture); } }
        public static string txt_Downloading { get { return ResourceManager.GetString("txt_Downloading", Culture); } }
        public static string txt_downloads { get { return ResourceManager.GetString("txt_downloads", Culture); } }
        public static string txt_EnumeratingFiles { get { return ResourceManager.GetString("txt_EnumeratingFiles", Culture); } }
        public static string txt_error { get { return ResourceManager.GetString("txt_error", Culture); } }
        public static string txt_ExitFromApp { get { return ResourceManager.GetString("txt_ExitFromApp", Culture); } }
        public static string txt_Failed { get { return ResourceManager.GetString("txt_Failed", Culture); } }
        public static string txt_FillYouEmailSettings { get { return ResourceManager.GetString("txt_FillYouEmailSettings", Culture); } }
        public static string txt_fm_Kbps { get { return ResourceManager.GetString("txt_fm_Kbps", Culture); } }
        public static string txt_fm_Mb { get { return ResourceManager.GetString("txt_fm_Mb", Culture); } }
        public static string txt_fm_Mbps { get { return ResourceManager.GetString("txt_fm_Mbps", Culture); } }
        public static string txt_ftp_ClientConnected { get { return ResourceManager.GetString("txt_ftp_ClientConnected", Culture); } }
        public static string txt_ftp_ClientDisconnected { get { return ResourceManager.GetString("txt_ftp_ClientDisconnected", Culture); } }
        public static string txt_ftp_FileDelete { get { return ResourceManager.GetString("txt_ftp_FileDelete", Culture); } }
        public static string txt_ftp_FileDownload { get { return ResourceManager.GetString("txt_ftp_FileDownload", Culture); } }
        public static string txt_ftp_FileUpload { get { return ResourceManager.GetString("txt_ftp_FileUpload", Culture); } }
        public static string txt_ftp_FolderDelete { get { return ResourceManager.GetString("txt_ftp_FolderDelete", Culture); } }
        public static string txt_ftp_FolderMake { get { return ResourceManager.GetString("txt_ftp_FolderMake", Culture); } }
        public static string txt_ftp_Rename { get { return ResourceManager.GetString("txt_ftp_Rename", Culture); } }
        public static string txt_ftp_ServerClosed { get { return ResourceManager.GetString("txt_ftp_ServerClosed", Culture); } }
        public static string txt_ftp_ShutdownInitiated { get { return ResourceManager.GetString("txt_ftp_ShutdownInitiated", Culture); } }
        public static string txt_ftpserver { get { return ResourceManager.GetString("txt_ftpserver", Culture); } }
        public static string txt_Help { get { return ResourceManager.GetString("txt_Help", Culture); } }
        public static string txt_information { get { return ResourceManager.GetString("txt_information", Culture); } }
        public static string txt_InvalidFileName { get { return ResourceManager.GetString("txt_InvalidFileName", Culture); } }
        public static string txt_ItemCannotBeDeleted { get { return ResourceManager.GetString("txt_ItemCannotBeDeleted", Culture); } }
        public static string txt_ItemCannotBeRenamed { get { return ResourceManager.GetString("txt_ItemCannotBeRenamed", Culture); } }
        public static string txt_LeaveReview { get { return ResourceManager.GetString("txt_LeaveReview", Culture); } }
        public static string txt_mm_AddToZip { get { return ResourceManager.GetString("txt_mm_AddToZip", Culture); } }
        public static string txt_MoveItemsHere { get { return ResourceManager.GetString("txt_MoveItemsHere", Culture); } }
        public static string txt_Moving { get { return ResourceManager.GetString("txt_Moving", Culture); } }
        public static string txt_mybox { get { return ResourceManager.GetString("txt_mybox", Culture); } }
        public static string txt_mydropbox { get { return ResourceManager.GetString("txt_mydropbox", Culture); } }
        public static string txt_mygdrive { get { return ResourceManager.GetString("txt_mygdrive", Culture); } }
        public static string txt_myskydrive { get { return ResourceManager.GetString("txt_myskydrive", Culture); } }
        public static string txt_myyandexdisk { get { return ResourceManager.GetString("txt_myyandexdisk", Culture); } }
        public static string txt_Name { get { return ResourceManager.GetString("txt_Name", Culture); } }
        public static string txt_NameAlreadyInUse { get { return ResourceManager.GetString("txt_NameAlreadyInUse", Culture); } }
        public static string txt_new_download { get { return ResourceManager.GetString("txt_new_download", Culture); } }
        public static string txt_NewName { get { return ResourceManager.GetString("txt_NewName", Culture); } }
        public static string txt_no { get { return ResourceManager.GetString("txt_no", Culture); } }
        public static string txt_NoFileSelected { get { return ResourceManager.GetString("txt_NoFileSelected", Culture); } }
        public static string txt_NoMp3Selected { get { return ResourceManager.GetString("txt_NoMp3Selected", Culture); } }
        public static string txt_NoMusicFilesFound { get { return ResourceManager.GetString("txt_NoMusicFilesFound", Culture); } }
        public static string txt_NoRemoveSharedLinkText { get { return ResourceManager.GetString("txt_NoRemoveSharedLinkText", Culture); } }
        public static string txt_NotNow { get { return ResourceManager.GetString("txt_NotNow", Culture); } }
        public static string txt_ok { get { return ResourceManager.GetString("txt_ok", Culture); } }
        public static string txt_Opening { get { return ResourceManager.GetString("txt_Opening", Culture); } }
        public static string txt_OverwriteFiles { get { return ResourceManager.GetString("txt_OverwriteFiles", Culture); } }
        public static string txt_Password { get { return ResourceManager.GetString("txt_Password", Culture); } }
        public static string txt_Paste { get { return ResourceManager.GetString("txt_Paste", Culture); } }
        public static string txt_PasteFailed { get { return ResourceManager.GetString("txt_PasteFailed", Culture); } }
        public static string txt_PasteNotSupported { get { return ResourceManager.GetString("txt_PasteNotSupported", Culture); } }
        public static string txt_PlayVideoStopMusic { get { return ResourceManager.GetString("txt_PlayVideoStopMusic", Culture); } }
        public static string txt_PleaseWait { get { return ResourceManager.GetString("txt_PleaseWait", Culture); } }
        public static string txt_Prepearing { get { return ResourceManager.GetString("txt_Prepearing", Culture); } }
        public static string txt_ReceivedFileSaved { get { return ResourceManager.GetString("txt_ReceivedFileSaved", Culture); } }
        public static string txt_ReceivedFileSavedExt { get { return ResourceManager.GetString("txt_ReceivedFileSavedExt", Culture); } }
        public static string txt_ReceivedImageSaved { get { return ResourceManager.GetString("txt_ReceivedImageSaved", Culture); } }
        public static string txt_receiveownfiles { get { return ResourceManager.GetString("txt_receiveownfiles", Culture); } }
        public static string txt_refresh { get { return ResourceManager.GetString("txt_refresh", Culture); } }
        public static string txt_RemoveSelectedFileSystem { get { return ResourceManager.GetString("txt_RemoveSelectedFileSystem", Culture); } }
        public static string txt_Rename { get { return ResourceManager.GetString("txt_Rename", Culture); } }
        public static string txt_Renaming { get { return ResourceManager.GetString("txt_Renaming", Culture); } }
        public static string txt_RepeatPassword { get { return ResourceManager.GetString("txt_RepeatPassword", Culture); } }
        public static string txt_RequestingData { get { return ResourceManager.GetString("txt_RequestingData", Culture); } }
        public static string txt_Review { get { return ResourceManager.GetString("txt_Review", Culture); } }
        public static string txt_save_trick { get { return ResourceManager.GetString("txt_save_trick", Culture); } }
        public static string txt_saved { get { return ResourceManager.GetString("txt_saved", Culture); } }
        public static string txt_Saving { get { return ResourceManager.GetString("txt_Saving", Culture); } }
        public static string txt_send { get { return ResourceManager.GetString("txt_send", Culture); } }
        public static string txt_SendByEmail { get { return ResourceManager.GetString("txt_SendByEmail", Culture); } }
        public static string txt_SendingFile { get { return ResourceManager.GetString("txt_SendingFile", Culture); } }
        public static string txt_SetName { get { return ResourceManager.GetString("txt_SetName", Culture); } }
        public static string txt_settings { get { return ResourceManager.GetString("txt_settings", Culture); } }
        public static string txt_SharedLink { get { return ResourceManager.GetString("txt_SharedLink", Culture); } }
        public static string txt_ShareLink { get { return ResourceManager.GetString("txt_ShareLink", Culture); } }
        public static string txt_smtp_FileIsBiggerThan5Mb { get { return ResourceManager.GetString("txt_smtp_FileIsBiggerThan5Mb", Culture); } }
        public static string txt_smtp_FileIsToBig { get { return ResourceManager.GetString("txt_smtp_FileIsToBig", Culture); } }
        public static string txt_smtp_SendFailed { get { return ResourceManager.GetString("txt_smtp_SendFailed", Culture); } }
        public static string txt_sort_bytype { get { return ResourceManager.GetString("txt_sort_bytype", Culture); } }
        public static string txt_sort_created { get { return ResourceManager.GetString("txt_sort_created", Culture); } }
        public static string txt_sort_modified { get { return ResourceManager.GetString("txt_sort_modified", Culture); } }
        public static string txt_sort_name { get { return ResourceManager.GetString("txt_sort_name", Culture); } }
        public static string txt_sort_size { get { return ResourceManager.GetString("txt_sort_size", Culture); } }
        public static string txt_start { get { return ResourceManager.GetString("txt_start", Culture); } }
        public static string txt_stop { get { return ResourceManager.GetString("txt_stop", Culture); } }
        public static string txt_StopSharing { get { return ResourceManager.GetString("txt_StopSharing", Culture); } }
        public static string txt_StopSharingThisItem { get { return ResourceManager.GetString("txt_StopSharingThisItem", Culture); } }
        public static string txt_stored { get { return ResourceManager.GetString("txt_stored", Culture); } }
        public static string txt_Trial { get { return ResourceManager.GetString("txt_Trial", Culture); } }
        public static string txt_TrialHelpText { get { return ResourceManager.GetString("txt_TrialHelpText", Culture); } }
        public static string txt_UnableOpenFile { get { return ResourceManager.GetString("txt_UnableOpenFile", Culture); } }
        public static string txt_UnableToDelete { get { return ResourceManager.GetString("txt_UnableToDelete", Culture); } }
        public static string txt_unableToFindYoutubeUrl { get { return ResourceManager.GetString("txt_unableToFindYoutubeUrl", Culture); } }
        public static string txt_UnableToGenerateSharedLink { get { return ResourceManager.GetString("txt_UnableToGenerateSharedLink", Culture); } }
        public static string txt_unabletolaunchmarket { get { return ResourceManager.GetString("txt_unabletolaunchmarket", Culture); } }
        public static string txt_UnableToRename { get { return ResourceManager.GetString("txt_UnableToRename", Culture); } }
        public static string txt_UnableToSaveChanges { get { return ResourceManager.GetString("txt_UnableToSaveChanges", Culture); } }
        public static string txt_UnableToSaveSong { get { return ResourceManager.GetString("txt_UnableToSaveSong", Culture); } }
        public static string txt_UnableToSetRingtone { get { return ResourceManager.GetString("txt_UnableToSetRingtone", Culture); } }
        public static string txt_UnableToStoreFile { get { return ResourceManager.GetString("txt_UnableToStoreFile", Culture); } }
        public static string txt_UnableToTurnOnNfc { get { return ResourceManager.GetString("txt_UnableToTurnOnNfc", Culture); } }
        public static string txt_UnsupportedArchiveType { get { return ResourceManager.GetString("txt_UnsupportedArchiveType", Culture); } }
        public static string txt_Uploading { get { return ResourceManager.GetString("txt_Uploading", Culture); } }
        public static string txt_version { get { return ResourceManager.GetString("txt_version", Culture); } }
        public static string txt_Warning { get { return ResourceManager.GetString("txt_Warning", Culture); } }
        public static string txt_WarningOnStart { get { return ResourceManager.GetString("txt_WarningOnStart", Culture); } }
        public static string txt_Working { get { return ResourceManager.GetString("txt_Working", Culture); } }
        public static string txt_yes { get { return ResourceManager.GetString("txt_yes", Culture); } }
        public static string txt_YouCannotPasterInSameFolder { get { return ResourceManager.GetString("txt_YouCannotPasterInSameFolder", Culture); } }
        public static string txt_YourMessageReady { get { return ResourceManager.GetString("txt_YourMessageReady", Culture); } }
        public static string txt_youtube_help_text { get { return ResourceManager.GetString("txt_youtube_help_text", Culture); } }
        public static string txt_youtube_video { get { return ResourceManager.GetString("txt_youtube_video", Culture); } }
        public static string txt_ZipFileName { get { return ResourceManager.GetString("txt_ZipFileName", Culture); } }
    }
}
