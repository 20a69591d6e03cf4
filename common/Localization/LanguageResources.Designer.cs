namespace Tobii.EyeX.Configuration.Common.Localization {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class LanguageResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal LanguageResources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Tobii.EyeX.Configuration.Common.Localization.LanguageResources", typeof(LanguageResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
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
        
        /// <summary>
        ///   Looks up a localized string similar to The connection to the eye tracker was lost. Check that the eye tracker is connected and try again..
        /// </summary>
        public static string CalibrationFlow_MessageBody_LostConnection {
            get {
                return ResourceManager.GetString("CalibrationFlow_MessageBody_LostConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Calibration error.
        /// </summary>
        public static string CalibrationFlow_MessageHeading_Error {
            get {
                return ResourceManager.GetString("CalibrationFlow_MessageHeading_Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Both of your eyes cannot be tracked..
        /// </summary>
        public static string EyesPositioning_FullScreenMessage_CanNotTrackBothEyes {
            get {
                return ResourceManager.GetString("EyesPositioning_FullScreenMessage_CanNotTrackBothEyes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Make sure nothing blocks the eye tracker's view of your eyes, and sit in front of the screen..
        /// </summary>
        public static string EyesPositioning_FullScreenMessage_CanNotTrackBothEyes2 {
            get {
                return ResourceManager.GetString("EyesPositioning_FullScreenMessage_CanNotTrackBothEyes2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lean back.
        /// </summary>
        public static string EyesPositioning_FullScreenMessage_LeanBack {
            get {
                return ResourceManager.GetString("EyesPositioning_FullScreenMessage_LeanBack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move closer.
        /// </summary>
        public static string EyesPositioning_FullScreenMessage_MoveCloser {
            get {
                return ResourceManager.GetString("EyesPositioning_FullScreenMessage_MoveCloser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move down.
        /// </summary>
        public static string EyesPositioning_FullScreenMessage_MoveDown {
            get {
                return ResourceManager.GetString("EyesPositioning_FullScreenMessage_MoveDown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move left.
        /// </summary>
        public static string EyesPositioning_FullScreenMessage_MoveLeft {
            get {
                return ResourceManager.GetString("EyesPositioning_FullScreenMessage_MoveLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move right.
        /// </summary>
        public static string EyesPositioning_FullScreenMessage_MoveRight {
            get {
                return ResourceManager.GetString("EyesPositioning_FullScreenMessage_MoveRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move up.
        /// </summary>
        public static string EyesPositioning_FullScreenMessage_MoveUp {
            get {
                return ResourceManager.GetString("EyesPositioning_FullScreenMessage_MoveUp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The calibration did not succeed. Let's try again..
        /// </summary>
        public static string NewCalibration_FullScreenMessage_BadCalibration {
            get {
                return ResourceManager.GetString("NewCalibration_FullScreenMessage_BadCalibration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The name contains characters that are not allowed, or is too long..
        /// </summary>
        public static string NewProfile_Body_ErrorSingleCharacter {
            get {
                return ResourceManager.GetString("NewProfile_Body_ErrorSingleCharacter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A profile with this name already exists. Choose another name..
        /// </summary>
        public static string NewProfile_MessageBody_ErrorDuplicatedUserProfile {
            get {
                return ResourceManager.GetString("NewProfile_MessageBody_ErrorDuplicatedUserProfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter a name for the profile..
        /// </summary>
        public static string NewProfile_MessageBody_ErrorEmptyUserProfile {
            get {
                return ResourceManager.GetString("NewProfile_MessageBody_ErrorEmptyUserProfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The name Guest is reserved. Choose another name..
        /// </summary>
        public static string NewProfile_MessageBody_ErrorGuestReservedName {
            get {
                return ResourceManager.GetString("NewProfile_MessageBody_ErrorGuestReservedName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact lenses.
        /// </summary>
        public static string ProfileInfo_MultipleChoice_ContactLenses {
            get {
                return ResourceManager.GetString("ProfileInfo_MultipleChoice_ContactLenses", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Glasses.
        /// </summary>
        public static string ProfileInfo_MultipleChoice_Glasses {
            get {
                return ResourceManager.GetString("ProfileInfo_MultipleChoice_Glasses", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The display setup could not be stored in the eye tracker..
        /// </summary>
        public static string SaveConfiguration_MessageBody_ErrorEyeTrackerSetDisplayAreaException {
            get {
                return ResourceManager.GetString("SaveConfiguration_MessageBody_ErrorEyeTrackerSetDisplayAreaException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The display setup could not be saved because of an internal error..
        /// </summary>
        public static string SaveConfiguration_MessageBody_ErrorInternalError {
            get {
                return ResourceManager.GetString("SaveConfiguration_MessageBody_ErrorInternalError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This display is duplicated onto another display. The eye tracker works only on one display. Do you want to open the display settings to change this?.
        /// </summary>
        public static string StandardMapping_MessageBody_ErrorDuplicatedDisplay {
            get {
                return ResourceManager.GetString("StandardMapping_MessageBody_ErrorDuplicatedDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The display's resolution does not have the aspect ratio of its native resolution, so the gaze may not match the screen. Do you want to open the display settings to change the resolution?.
        /// </summary>
        public static string StandardMapping_MessageBody_WarningNotRecommendedAspectRatio {
            get {
                return ResourceManager.GetString("StandardMapping_MessageBody_WarningNotRecommendedAspectRatio", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicated display.
        /// </summary>
        public static string StandardMapping_MessageHeading_ErrorDuplicatedDisplay {
            get {
                return ResourceManager.GetString("StandardMapping_MessageHeading_ErrorDuplicatedDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resolution not recommended.
        /// </summary>
        public static string StandardMapping_MessageHeading_WarningNotRecommendedAspectRatio {
            get {
                return ResourceManager.GetString("StandardMapping_MessageHeading_WarningNotRecommendedAspectRatio", resourceCulture);
            }
        }
    }
}
