namespace UpdateTool.MyResources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class MyResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MyResource() {
        }
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("UpdateTool.MyResources.MyResource", typeof(MyResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft für alle
        ///   Ressourcenzuordnungen mit diesem Stark typisierten Ressourcenbezeichner.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ChangesView_gbNewUpdate {
            get {
                return ResourceManager.GetString("ChangesView_gbNewUpdate", resourceCulture);
            }
        }
        
        public static string ChangesView_lblChanges {
            get {
                return ResourceManager.GetString("ChangesView_lblChanges", resourceCulture);
            }
        }
        
        public static string ChangesView_lblImportant {
            get {
                return ResourceManager.GetString("ChangesView_lblImportant", resourceCulture);
            }
        }
        
        public static string ChangesView_lblImportantText {
            get {
                return ResourceManager.GetString("ChangesView_lblImportantText", resourceCulture);
            }
        }
        
        public static string ChangesView_lblNewVersion {
            get {
                return ResourceManager.GetString("ChangesView_lblNewVersion", resourceCulture);
            }
        }
        
        public static string ChangesView_lblOldVersion {
            get {
                return ResourceManager.GetString("ChangesView_lblOldVersion", resourceCulture);
            }
        }
        
        public static string ChangesView_lblQuestion {
            get {
                return ResourceManager.GetString("ChangesView_lblQuestion", resourceCulture);
            }
        }
        
        public static string ChangesView_lblSize {
            get {
                return ResourceManager.GetString("ChangesView_lblSize", resourceCulture);
            }
        }
        
        public static string ChangesView_Title {
            get {
                return ResourceManager.GetString("ChangesView_Title", resourceCulture);
            }
        }
        
        public static string DownloadProgressView_DownloadFilesInfo {
            get {
                return ResourceManager.GetString("DownloadProgressView_DownloadFilesInfo", resourceCulture);
            }
        }
        
        public static string DownloadProgressView_Title {
            get {
                return ResourceManager.GetString("DownloadProgressView_Title", resourceCulture);
            }
        }
        
        public static string mb_AppRunning {
            get {
                return ResourceManager.GetString("mb_AppRunning", resourceCulture);
            }
        }
        
        public static string mb_AppRunning_Cap {
            get {
                return ResourceManager.GetString("mb_AppRunning_Cap", resourceCulture);
            }
        }
        
        public static string mb_CantGetVersionInfo {
            get {
                return ResourceManager.GetString("mb_CantGetVersionInfo", resourceCulture);
            }
        }
        
        public static string mb_CantGetVersionInfo_Cap {
            get {
                return ResourceManager.GetString("mb_CantGetVersionInfo_Cap", resourceCulture);
            }
        }
        
        public static string mb_CheckUpdInfoFile {
            get {
                return ResourceManager.GetString("mb_CheckUpdInfoFile", resourceCulture);
            }
        }
        
        public static string mb_CheckUpdInfoFile_Cap {
            get {
                return ResourceManager.GetString("mb_CheckUpdInfoFile_Cap", resourceCulture);
            }
        }
        
        public static string mb_CloseApp {
            get {
                return ResourceManager.GetString("mb_CloseApp", resourceCulture);
            }
        }
        
        public static string mb_CloseApp_Cap {
            get {
                return ResourceManager.GetString("mb_CloseApp_Cap", resourceCulture);
            }
        }
        
        public static string mb_Common_FurtherInfosInLog {
            get {
                return ResourceManager.GetString("mb_Common_FurtherInfosInLog", resourceCulture);
            }
        }
        
        public static string mb_DeletingTempFilesFailed {
            get {
                return ResourceManager.GetString("mb_DeletingTempFilesFailed", resourceCulture);
            }
        }
        
        public static string mb_DeletingTempFilesFailed_Cap {
            get {
                return ResourceManager.GetString("mb_DeletingTempFilesFailed_Cap", resourceCulture);
            }
        }
        
        public static string mb_DownloadFiles {
            get {
                return ResourceManager.GetString("mb_DownloadFiles", resourceCulture);
            }
        }
        
        public static string mb_DownloadFiles_Cap {
            get {
                return ResourceManager.GetString("mb_DownloadFiles_Cap", resourceCulture);
            }
        }
        
        public static string mb_InstallFailed_Cap {
            get {
                return ResourceManager.GetString("mb_InstallFailed_Cap", resourceCulture);
            }
        }
        
        public static string mb_InstallFailedWithUnexpError {
            get {
                return ResourceManager.GetString("mb_InstallFailedWithUnexpError", resourceCulture);
            }
        }
        
        public static string mb_InsuffUserPerm {
            get {
                return ResourceManager.GetString("mb_InsuffUserPerm", resourceCulture);
            }
        }
        
        public static string mb_InsuffUserPerm_Cap {
            get {
                return ResourceManager.GetString("mb_InsuffUserPerm_Cap", resourceCulture);
            }
        }
        
        public static string mb_NoLANConn {
            get {
                return ResourceManager.GetString("mb_NoLANConn", resourceCulture);
            }
        }
        
        public static string mb_NoLANConn_Cap {
            get {
                return ResourceManager.GetString("mb_NoLANConn_Cap", resourceCulture);
            }
        }
        
        public static string mb_NoUpdateAvail {
            get {
                return ResourceManager.GetString("mb_NoUpdateAvail", resourceCulture);
            }
        }
        
        public static string mb_NoUpdateAvail_Cap {
            get {
                return ResourceManager.GetString("mb_NoUpdateAvail_Cap", resourceCulture);
            }
        }
        
        public static string mb_UnableCreatLog {
            get {
                return ResourceManager.GetString("mb_UnableCreatLog", resourceCulture);
            }
        }
        
        public static string mb_UnableCreatLog_Cap {
            get {
                return ResourceManager.GetString("mb_UnableCreatLog_Cap", resourceCulture);
            }
        }
        
        public static string mb_UnexpectedErrorWhileDownloading {
            get {
                return ResourceManager.GetString("mb_UnexpectedErrorWhileDownloading", resourceCulture);
            }
        }
        
        public static string mb_UninstallAuth {
            get {
                return ResourceManager.GetString("mb_UninstallAuth", resourceCulture);
            }
        }
        
        public static string mb_UninstallErr {
            get {
                return ResourceManager.GetString("mb_UninstallErr", resourceCulture);
            }
        }
        
        public static string mb_UninstallOldVersion {
            get {
                return ResourceManager.GetString("mb_UninstallOldVersion", resourceCulture);
            }
        }
        
        public static string mb_UninstallOldVersion_Cap {
            get {
                return ResourceManager.GetString("mb_UninstallOldVersion_Cap", resourceCulture);
            }
        }
        
        public static string mb_XML_Common_AttribNotFound {
            get {
                return ResourceManager.GetString("mb_XML_Common_AttribNotFound", resourceCulture);
            }
        }
        
        public static string mb_XML_Common_MalformedXMLFile {
            get {
                return ResourceManager.GetString("mb_XML_Common_MalformedXMLFile", resourceCulture);
            }
        }
        
        public static string mb_XML_Common_MalformedXPathParam {
            get {
                return ResourceManager.GetString("mb_XML_Common_MalformedXPathParam", resourceCulture);
            }
        }
        
        public static string mb_XML_Common_NoAttribFound {
            get {
                return ResourceManager.GetString("mb_XML_Common_NoAttribFound", resourceCulture);
            }
        }
        
        public static string mb_XML_Common_UnexpErr_Cap {
            get {
                return ResourceManager.GetString("mb_XML_Common_UnexpErr_Cap", resourceCulture);
            }
        }
        
        public static string mb_XML_Common_WrongXPathParam {
            get {
                return ResourceManager.GetString("mb_XML_Common_WrongXPathParam", resourceCulture);
            }
        }
        
        public static string mb_XML_Config_FileContainsErrors {
            get {
                return ResourceManager.GetString("mb_XML_Config_FileContainsErrors", resourceCulture);
            }
        }
        
        public static string mb_XML_Config_FileContainsErrors_Cap {
            get {
                return ResourceManager.GetString("mb_XML_Config_FileContainsErrors_Cap", resourceCulture);
            }
        }
        
        public static string mb_XML_Config_FileNotFound {
            get {
                return ResourceManager.GetString("mb_XML_Config_FileNotFound", resourceCulture);
            }
        }
        
        public static string mb_XML_Config_FileNotFound_Cap {
            get {
                return ResourceManager.GetString("mb_XML_Config_FileNotFound_Cap", resourceCulture);
            }
        }
        
        public static string mb_XML_Config_UnexpErr {
            get {
                return ResourceManager.GetString("mb_XML_Config_UnexpErr", resourceCulture);
            }
        }
        
        public static string mb_XML_GetXMLNodeValue {
            get {
                return ResourceManager.GetString("mb_XML_GetXMLNodeValue", resourceCulture);
            }
        }
        
        public static string mb_XML_Update_FileContainsErrors {
            get {
                return ResourceManager.GetString("mb_XML_Update_FileContainsErrors", resourceCulture);
            }
        }
        
        public static string mb_XML_Update_FileContainsErrors_Cap {
            get {
                return ResourceManager.GetString("mb_XML_Update_FileContainsErrors_Cap", resourceCulture);
            }
        }
        
        public static string mb_XML_Update_FileNotFound {
            get {
                return ResourceManager.GetString("mb_XML_Update_FileNotFound", resourceCulture);
            }
        }
        
        public static string mb_XML_Update_FileNotFound_Cap {
            get {
                return ResourceManager.GetString("mb_XML_Update_FileNotFound_Cap", resourceCulture);
            }
        }
        
        public static string mb_XML_Update_UnexpErr {
            get {
                return ResourceManager.GetString("mb_XML_Update_UnexpErr", resourceCulture);
            }
        }
        
        public static string StatusView_CheckingAdminRights {
            get {
                return ResourceManager.GetString("StatusView_CheckingAdminRights", resourceCulture);
            }
        }
        
        public static string StatusView_CheckingLANConn {
            get {
                return ResourceManager.GetString("StatusView_CheckingLANConn", resourceCulture);
            }
        }
        
        public static string StatusView_CheckingRunningApp {
            get {
                return ResourceManager.GetString("StatusView_CheckingRunningApp", resourceCulture);
            }
        }
        
        public static string StatusView_CheckingUpdates {
            get {
                return ResourceManager.GetString("StatusView_CheckingUpdates", resourceCulture);
            }
        }
        
        public static string StatusView_Downloading {
            get {
                return ResourceManager.GetString("StatusView_Downloading", resourceCulture);
            }
        }
        
        public static string StatusView_GettingCurrentVersion {
            get {
                return ResourceManager.GetString("StatusView_GettingCurrentVersion", resourceCulture);
            }
        }
        
        public static string StatusView_Installing {
            get {
                return ResourceManager.GetString("StatusView_Installing", resourceCulture);
            }
        }
        
        public static string StatusView_ReadingConfigFile {
            get {
                return ResourceManager.GetString("StatusView_ReadingConfigFile", resourceCulture);
            }
        }
        
        public static string StatusView_Uninstalling {
            get {
                return ResourceManager.GetString("StatusView_Uninstalling", resourceCulture);
            }
        }
    }
}
