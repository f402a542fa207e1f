#pragma warning disable 1591

namespace RemoteViewer {
	
	
	/// <summary>
	///  Resource designer.
	/// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public static void UpdateIdValues() {
		}
		public partial class Animation {
			
			// aapt resource value: 0x7f040000
			public const int fade = 2130968576;
			
			// aapt resource value: 0x7f040001
			public const int layout_grid_fade = 2130968577;
			
			// aapt resource value: 0x7f040002
			public const int zoom_enter = 2130968578;
			
			// aapt resource value: 0x7f040003
			public const int zoom_exit = 2130968579;
			
			static Animation() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Animation() {
			}
		}
		
		public partial class Attribute {
			
			// aapt resource value: 0x7f010000
			public const int title = 2130771968;
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public partial class Color {
			
			// aapt resource value: 0x7f060003
			public const int actionbar_background_end = 2131099651;
			
			// aapt resource value: 0x7f060005
			public const int actionbar_background_item_pressed_end = 2131099653;
			
			// aapt resource value: 0x7f060004
			public const int actionbar_background_item_pressed_start = 2131099652;
			
			// aapt resource value: 0x7f060002
			public const int actionbar_background_start = 2131099650;
			
			// aapt resource value: 0x7f060000
			public const int actionbar_separator = 2131099648;
			
			// aapt resource value: 0x7f060001
			public const int actionbar_title = 2131099649;

			// aapt resource value: 0x7f060008
			public const int discovery_color = 2131099656;
			
			// aapt resource value: 0x7f060007
			public const int favorites_color = 2131099655;
			
			// aapt resource value: 0x7f06000a
			public const int light_grey = 2131099658;
			
			// aapt resource value: 0x7f060006
			public const int splash_background_color = 2131099654;
			
			// aapt resource value: 0x7f060009
			public const int white = 2131099657;

			static Color() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Color() {
			}
		}
		
		public partial class Dimension {
			
			// aapt resource value: 0x7f070000
			public const int actionbar_height = 2131165184;
			
			// aapt resource value: 0x7f070001
			public const int actionbar_item_height = 2131165185;
			
			// aapt resource value: 0x7f070002
			public const int actionbar_item_width = 2131165186;
			
			static Dimension() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Dimension() {
			}
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int actionbar_back_indicator = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int actionbar_background = 2130837505;
			
			// aapt resource value: 0x7f020002
			public const int actionbar_btn = 2130837506;
			
			// aapt resource value: 0x7f020003
			public const int actionbar_btn_normal = 2130837507;
			
			// aapt resource value: 0x7f020004
			public const int actionbar_btn_pressed = 2130837508;
			
			// aapt resource value: 0x7f020005
			public const int addicon = 2130837509;
			
			// aapt resource value: 0x7f020006
			public const int back = 2130837510;
			
			// aapt resource value: 0x7f020007
			public const int IXVIVAN_i3_example = 2130837511;
			
			// aapt resource value: 0x7f020008
			public const int ixvivan_logo = 2130837512;
			
			// aapt resource value: 0x7f020009
			public const int ixvivan_station = 2130837513;
			
			// aapt resource value: 0x7f02000a
			public const int common_rearrange_rest = 2130837514;
			
			// aapt resource value: 0x7f02000b
			public const int discovery_item_background = 2130837515;
			
			// aapt resource value: 0x7f02000c
			public const int discovery_item_background_simple = 2130837516;
			
			// aapt resource value: 0x7f02000d
			public const int favorite_icon = 2130837517;
			
			// aapt resource value: 0x7f02000e
			public const int hmi_icon = 2130837518;
			
			// aapt resource value: 0x7f02000f
			public const int image_for_rotation = 2130837519;
			
			// aapt resource value: 0x7f020010
			public const int invert_zallanex_logo_only = 2130837520;
			
			// aapt resource value: 0x7f020011
			public const int lock_icon = 2130837521;
			
			// aapt resource value: 0x7f020012
			public const int mobile_icon_ixvivan = 2130837522;
			
			// aapt resource value: 0x7f020013
			public const int my_progress_indeterminate = 2130837523;
			
			// aapt resource value: 0x7f020014
			public const int plus_icon = 2130837524;
			
			// aapt resource value: 0x7f020015
			public const int plus_icon_100_black = 2130837525;
			
			// aapt resource value: 0x7f020016
			public const int prelogin_dialog_border_bottom = 2130837526;
			
			// aapt resource value: 0x7f020017
			public const int prelogin_dialog_border_full = 2130837527;
			
			// aapt resource value: 0x7f020018
			public const int prelogin_dialog_grey = 2130837528;
			
			// aapt resource value: 0x7f020019
			public const int refresh_icon = 2130837529;
			
			// aapt resource value: 0x7f02001a
			public const int refresh_icon_100_black = 2130837530;
			
			// aapt resource value: 0x7f02001b
			public const int zallanex = 2130837531;
			
			// aapt resource value: 0x7f02001c
			public const int zallanex_electric_logo = 2130837532;
			
			// aapt resource value: 0x7f02001d
			public const int settings_icon = 2130837533;
			
			// aapt resource value: 0x7f02001e
			public const int splash_phone = 2130837534;
			
			// aapt resource value: 0x7f02001f
			public const int splash_tablet = 2130837535;
			
			// aapt resource value: 0x7f020020
			public const int warning = 2130837536;
			
			// aapt resource value: 0x7f020021
			public const int favorites_nearby_refresh = 2130837537;
			
			// aapt resource value: 0x7f020022
			public const int mobile_thumbnail = 2130837538;
			
			// aapt resource value: 0x7f020023
			public const int star_unpressed = 2130837539;
			
			// aapt resource value: 0x7f020024
			public const int vobutton = 2130837540;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Id {
			
			// aapt resource value: 0x7f0b000b
			public const int UsernameTextView = 2131427339;
			
			// aapt resource value: 0x7f0b0028
			public const int actionbar = 2131427368;
			
			// aapt resource value: 0x7f0b0006
			public const int actionbar_actions = 2131427334;
			
			// aapt resource value: 0x7f0b0001
			public const int actionbar_home = 2131427329;
			
			// aapt resource value: 0x7f0b0003
			public const int actionbar_home_bg = 2131427331;
			
			// aapt resource value: 0x7f0b0004
			public const int actionbar_home_btn = 2131427332;
			
			// aapt resource value: 0x7f0b0005
			public const int actionbar_home_is_back = 2131427333;
			
			// aapt resource value: 0x7f0b0002
			public const int actionbar_home_logo = 2131427330;
			
			// aapt resource value: 0x7f0b0009
			public const int actionbar_item = 2131427337;
			
			// aapt resource value: 0x7f0b000a
			public const int actionbar_item_text = 2131427338;
			
			// aapt resource value: 0x7f0b0007
			public const int actionbar_progress = 2131427335;
			
			// aapt resource value: 0x7f0b0008
			public const int actionbar_title = 2131427336;
			
			// aapt resource value: 0x7f0b0050
			public const int add = 2131427408;
			
			// aapt resource value: 0x7f0b000e
			public const int addressEditText = 2131427342;
			
			// aapt resource value: 0x7f0b000d
			public const int addressTextView = 2131427341;
			
			// aapt resource value: 0x7f0b0012
			public const int beepWhenTouchCheckBox = 2131427346;
			
			// aapt resource value: 0x7f0b004e
			public const int ixvivanLogo = 2131427406;
			
			// aapt resource value: 0x7f0b0046
			public const int colorModeTextView = 2131427398;
			
			// aapt resource value: 0x7f0b002f
			public const int cooldownText = 2131427375;
			
			// aapt resource value: 0x7f0b0032
			public const int deviceNameTextView = 2131427378;
			
			// aapt resource value: 0x7f0b0044
			public const int diagTableLayout = 2131427396;
			
			// aapt resource value: 0x7f0b0051
			public const int edit = 2131427409;
			
			// aapt resource value: 0x7f0b0049
			public const int editText_password = 2131427401;
			
			// aapt resource value: 0x7f0b0048
			public const int editText_username = 2131427400;
			
			// aapt resource value: 0x7f0b0042
			public const int errorMessageTextView = 2131427394;
			
			// aapt resource value: 0x7f0b002a
			public const int favoriteEmptyTextView = 2131427370;
			
			// aapt resource value: 0x7f0b0047
			public const int frameRateTextView = 2131427399;
			
			// aapt resource value: 0x7f0b0030
			public const int freeTextLinearLayout = 2131427376;
			
			// aapt resource value: 0x7f0b002b
			public const int gridFavorite = 2131427371;
			
			// aapt resource value: 0x7f0b002e
			public const int gridNearby = 2131427374;
			
			// aapt resource value: 0x7f0b004b
			public const int imgSplash = 2131427403;
			
			// aapt resource value: 0x7f0b0035
			public const int indicatorDiscoveryProgressBar = 2131427381;
			
			// aapt resource value: 0x7f0b0041
			public const int indicatorProgressBar = 2131427393;
			
			// aapt resource value: 0x7f0b0033
			public const int ipPortTextView = 2131427379;
			
			// aapt resource value: 0x7f0b0031
			public const int itemIconImageView = 2131427377;
			
			// aapt resource value: 0x7f0b0040
			public const int joystickView = 2131427392;
			
			// aapt resource value: 0x7f0b0036
			public const int messageTextView = 2131427382;
			
			// aapt resource value: 0x7f0b000c
			public const int nameEditText = 2131427340;
			
			// aapt resource value: 0x7f0b002d
			public const int nearbyEmptyTextView = 2131427373;
			
			// aapt resource value: 0x7f0b0010
			public const int portEditText = 2131427344;
			
			// aapt resource value: 0x7f0b000f
			public const int portTextView = 2131427343;
			
			// aapt resource value: 0x7f0b001d
			public const int preLoginBody1 = 2131427357;
			
			// aapt resource value: 0x7f0b001e
			public const int preLoginBody2 = 2131427358;
			
			// aapt resource value: 0x7f0b001f
			public const int preLoginBody3 = 2131427359;
			
			// aapt resource value: 0x7f0b0020
			public const int preLoginBody4 = 2131427360;
			
			// aapt resource value: 0x7f0b0021
			public const int preLoginBody5 = 2131427361;
			
			// aapt resource value: 0x7f0b0022
			public const int preLoginBody6 = 2131427362;
			
			// aapt resource value: 0x7f0b0023
			public const int preLoginBody7 = 2131427363;
			
			// aapt resource value: 0x7f0b0024
			public const int preLoginBody8 = 2131427364;
			
			// aapt resource value: 0x7f0b0025
			public const int preLoginBody9 = 2131427365;
			
			// aapt resource value: 0x7f0b0026
			public const int preLoginButtonBox = 2131427366;
			
			// aapt resource value: 0x7f0b003d
			public const int preLoginButtonCancel = 2131427389;
			
			// aapt resource value: 0x7f0b0027
			public const int preLoginButtonOk = 2131427367;
			
			// aapt resource value: 0x7f0b003c
			public const int preLoginButtonViewOnly = 2131427388;
			
			// aapt resource value: 0x7f0b0038
			public const int preLoginCheck = 2131427384;
			
			// aapt resource value: 0x7f0b0039
			public const int preLoginFooter = 2131427385;
			
			// aapt resource value: 0x7f0b0037
			public const int preLoginLinearLayout2 = 2131427383;
			
			// aapt resource value: 0x7f0b003b
			public const int preLoginLinearLayout3 = 2131427387;
			
			// aapt resource value: 0x7f0b001c
			public const int preLoginTitle = 2131427356;
			
			// aapt resource value: 0x7f0b001b
			public const int preLoginTitleBox = 2131427355;
			
			// aapt resource value: 0x7f0b0017
			public const int privNotice = 2131427351;
			
			// aapt resource value: 0x7f0b0034
			public const int progressLinearLayout = 2131427380;
			
			// aapt resource value: 0x7f0b003f
			public const int remoteImageView = 2131427391;
			
			// aapt resource value: 0x7f0b003e
			public const int remoteView = 2131427390;
			
			// aapt resource value: 0x7f0b0043
			public const int remoteViewZoomControls = 2131427395;
			
			// aapt resource value: 0x7f0b0045
			public const int resolutionTextView = 2131427397;
			
			// aapt resource value: 0x7f0b0000
			public const int screen = 2131427328;
			
			// aapt resource value: 0x7f0b0029
			public const int scrollView1 = 2131427369;
			
			// aapt resource value: 0x7f0b004f
			public const int seLogo = 2131427407;
			
			// aapt resource value: 0x7f0b0015
			public const int showDiagnosisCheckBox = 2131427349;
			
			// aapt resource value: 0x7f0b0016
			public const int showPrivNotice_layout = 2131427350;
			
			// aapt resource value: 0x7f0b004a
			public const int splashLayout = 2131427402;
			
			// aapt resource value: 0x7f0b004c
			public const int splashLogoBar = 2131427404;
			
			// aapt resource value: 0x7f0b004d
			public const int splashText = 2131427405;
			
			// aapt resource value: 0x7f0b001a
			public const int textView1 = 2131427354;
			
			// aapt resource value: 0x7f0b002c
			public const int textView2 = 2131427372;
			
			// aapt resource value: 0x7f0b0011
			public const int touchVisualFeedbackCheckBox = 2131427345;
			
			// aapt resource value: 0x7f0b0019
			public const int upgrade = 2131427353;
			
			// aapt resource value: 0x7f0b0018
			public const int upgrade_layout = 2131427352;
			
			// aapt resource value: 0x7f0b0013
			public const int viewOnlyCheckBox = 2131427347;
			
			// aapt resource value: 0x7f0b0014
			public const int wakelockCheckBox = 2131427348;
			
			// aapt resource value: 0x7f0b003a
			public const int warningAgreementViewOnly = 2131427386;
			
			// aapt resource value: 0x7f0b0052
			public const int WarningCancelButton = 2131427410;
			
			// aapt resource value: 0x7f0b0053
			public const int WarningOkButton = 2131427411;
			
			// aapt resource value: 0x7f0b0054
			public const int WarningViewOnlyButton = 2131427412;
			
			// aapt resource value: 0x7f0b0055
			public const int button_privacy_notice = 2131427413;
			
			// aapt resource value: 0x7f0b0056
			public const int button_upgrade = 2131427414;
			
			// aapt resource value: 0x7f0b0057
			public const int checkbox_warning_checkbox = 2131427415;
			
			// aapt resource value: 0x7f0b0058
			public const int edit_address = 2131427416;
			
			// aapt resource value: 0x7f0b0059
			public const int edit_decription = 2131427417;
			
			// aapt resource value: 0x7f0b005a
			public const int edit_port = 2131427418;
			
			// aapt resource value: 0x7f0b005b
			public const int email_valid_password = 2131427419;
			
			// aapt resource value: 0x7f0b005c
			public const int email_valid_username = 2131427420;
			
			// aapt resource value: 0x7f0b005d
			public const int favorite_empty_list_text = 2131427421;
			
			// aapt resource value: 0x7f0b005e
			public const int genius_remote_view = 2131427422;
			
			// aapt resource value: 0x7f0b005f
			public const int genius_remote_view_image = 2131427423;
			
			// aapt resource value: 0x7f0b0060
			public const int genius_remote_view_zoom_controls = 2131427424;
			
			// aapt resource value: 0x7f0b0061
			public const int gridView_favorite = 2131427425;
			
			// aapt resource value: 0x7f0b0062
			public const int gridView_nearby = 2131427426;
			
			// aapt resource value: 0x7f0b0063
			public const int layout_privacy_notice = 2131427427;
			
			// aapt resource value: 0x7f0b0064
			public const int layout_upgrade = 2131427428;
			
			// aapt resource value: 0x7f0b0065
			public const int linearLayout_progress = 2131427429;
			
			// aapt resource value: 0x7f0b0066
			public const int listview_discovery_list_thumbnail = 2131427430;
			
			// aapt resource value: 0x7f0b0067
			public const int listview_discovery_list_title_1 = 2131427431;
			
			// aapt resource value: 0x7f0b0068
			public const int listview_discovery_list_title_2 = 2131427432;
			
			// aapt resource value: 0x7f0b0069
			public const int nearby_empty_list_text = 2131427433;
			
			// aapt resource value: 0x7f0b006a
			public const int password = 2131427434;
			
			// aapt resource value: 0x7f0b006b
			public const int progressBar_indicator = 2131427435;
			
			// aapt resource value: 0x7f0b006c
			public const int settings_beep_when_touch = 2131427436;
			
			// aapt resource value: 0x7f0b006d
			public const int settings_copyright = 2131427437;
			
			// aapt resource value: 0x7f0b006e
			public const int settings_show_diagnosis = 2131427438;
			
			// aapt resource value: 0x7f0b006f
			public const int settings_touch_visual_feedback = 2131427439;
			
			// aapt resource value: 0x7f0b0070
			public const int settings_viewonly = 2131427440;
			
			// aapt resource value: 0x7f0b0071
			public const int settings_wakelock = 2131427441;
			
			// aapt resource value: 0x7f0b0072
			public const int tableLayout_diag = 2131427442;
			
			// aapt resource value: 0x7f0b0073
			public const int textView_ColorMode = 2131427443;
			
			// aapt resource value: 0x7f0b0074
			public const int textView_FrameRate = 2131427444;
			
			// aapt resource value: 0x7f0b0075
			public const int textView_Resolution = 2131427445;
			
			// aapt resource value: 0x7f0b0076
			public const int textView_errorMessage = 2131427446;
			
			// aapt resource value: 0x7f0b0077
			public const int textView_message = 2131427447;
			
			// aapt resource value: 0x7f0b0078
			public const int username = 2131427448;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f030000
			public const int ActionBar = 2130903040;
			
			// aapt resource value: 0x7f030001
			public const int ActionBar_Item_With_Text = 2130903041;
			
			// aapt resource value: 0x7f030002
			public const int alert_dialog_connection_entry = 2130903042;
			
			// aapt resource value: 0x7f030003
			public const int alert_dialog_settings = 2130903043;
			
			// aapt resource value: 0x7f030004
			public const int ixvivan_data_privacy_layout = 2130903044;
			
			// aapt resource value: 0x7f030005
			public const int discovery_activity_layout = 2130903045;
			
			// aapt resource value: 0x7f030006
			public const int discovery_item_layout = 2130903046;
			
			// aapt resource value: 0x7f030007
			public const int discovery_item_layout_simple = 2130903047;
			
			// aapt resource value: 0x7f030008
			public const int discovery_wait_layout = 2130903048;
			
			// aapt resource value: 0x7f030009
			public const int prelogin_dialog_layout = 2130903049;
			
			// aapt resource value: 0x7f03000a
			public const int remote_view_layout = 2130903050;
			
			// aapt resource value: 0x7f03000b
			public const int remote_view_login = 2130903051;
			
			// aapt resource value: 0x7f03000c
			public const int splash_activity_layout = 2130903052;
			
			// aapt resource value: 0x7f03000d
			public const int Discovery = 2130903053;
			
			// aapt resource value: 0x7f03000e
			public const int activity_genius_remote_view = 2130903054;
			
			// aapt resource value: 0x7f03000f
			public const int connection_add_entry_dialog = 2130903055;
			
			// aapt resource value: 0x7f030010
			public const int discovery_list_item_button = 2130903056;
			
			// aapt resource value: 0x7f030011
			public const int discovery_list_item_custom = 2130903057;
			
			// aapt resource value: 0x7f030012
			public const int email_validation_login_layout = 2130903058;
			
			// aapt resource value: 0x7f030013
			public const int ixvivan_data_privacy = 2130903059;
			
			// aapt resource value: 0x7f030014
			public const int login_dialog = 2130903060;
			
			// aapt resource value: 0x7f030015
			public const int settings = 2130903061;
			
			// aapt resource value: 0x7f030016
			public const int warning = 2130903062;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public partial class Menu {
			
			// aapt resource value: 0x7f0a0000
			public const int popup_menu = 2131361792;
			
			static Menu() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Menu() {
			}
		}
		
		public partial class Raw {
			
			// aapt resource value: 0x7f050000
			public const int beep = 2131034112;
			
			static Raw() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Raw() {
			}
		}

		public partial class String
        {
			
			// aapt resource value: 0x7f08006e
			public const int Attention = 2131230830;
			
			// aapt resource value: 0x7f08006c
			public const int IXVIVAN_Accept = 2131230828;
			
			// aapt resource value: 0x7f08005f
			public const int IXVIVAN_PrivacyText1 = 2131230815;
			
			// aapt resource value: 0x7f080060
			public const int IXVIVAN_PrivacyText2 = 2131230816;
			
			// aapt resource value: 0x7f080061
			public const int IXVIVAN_PrivacyText3 = 2131230817;
			
			// aapt resource value: 0x7f080062
			public const int IXVIVAN_PrivacyText4 = 2131230818;
			
			// aapt resource value: 0x7f080063
			public const int IXVIVAN_PrivacyText5 = 2131230819;
			
			// aapt resource value: 0x7f080064
			public const int IXVIVAN_PrivacyText6 = 2131230820;
			
			// aapt resource value: 0x7f080065
			public const int IXVIVAN_PrivacyText7 = 2131230821;
			
			// aapt resource value: 0x7f080066
			public const int IXVIVAN_PrivacyText8 = 2131230822;
			
			// aapt resource value: 0x7f080067
			public const int IXVIVAN_PrivacyText9 = 2131230823;
			
			// aapt resource value: 0x7f08005e
			public const int IXVIVAN_PrivacyTitle = 2131230814;
			
			// aapt resource value: 0x7f08006d
			public const int SearchWallboxNetwork = 2131230829;
			
			// aapt resource value: 0x7f080015
			public const int add_button = 2131230741;
			
			// aapt resource value: 0x7f080030
			public const int add_connection = 2131230768;
			
			// aapt resource value: 0x7f080038
			public const int add_to_favorite = 2131230776;

            // aapt resource value: 0x7f08003e
			public const int address = 2131230782;
			
			// aapt resource value: 0x7f080052
			public const int airplus_connected = 2131230802;
			
			// aapt resource value: 0x7f080006
			public const int allow = 2131230726;
			
			// aapt resource value: 0x7f080034
			public const int already_added = 2131230772;
			
			// aapt resource value: 0x7f08000e
			public const int app_name = 2131230734;
			
			// aapt resource value: 0x7f08000f
			public const int app_name_trial = 2131230735;
			
			// aapt resource value: 0x7f080007
			public const int application_error = 2131230727;
			
			// aapt resource value: 0x7f08000b
			public const int buy_button = 2131230731;
			
			// aapt resource value: 0x7f08001e
			public const int check_google = 2131230750;
			
			// aapt resource value: 0x7f080003
			public const int check_license = 2131230723;
			
			// aapt resource value: 0x7f08001f
			public const int check_purchase = 2131230751;
			
			// aapt resource value: 0x7f080025
			public const int check_purchase_from_cooldown = 2131230757;
			
			// aapt resource value: 0x7f080024
			public const int check_purchase_from_fivetimes = 2131230756;
			
			// aapt resource value: 0x7f080023
			public const int check_purchase_from_view = 2131230755;
			
			// aapt resource value: 0x7f080004
			public const int checking_license = 2131230724;
			
			// aapt resource value: 0x7f080041
			public const int color_mode = 2131230785;
			
			// aapt resource value: 0x7f080035
			public const int connect = 2131230773;
			
			// aapt resource value: 0x7f080021
			public const int connectin = 2131230753;
			
			// aapt resource value: 0x7f080018
			public const int connecting = 2131230744;
			
			// aapt resource value: 0x7f08004f
			public const int connection_closed_by_host = 2131230799;
			
			// aapt resource value: 0x7f080050
			public const int connection_disabled_on_host = 2131230800;
			
			// aapt resource value: 0x7f080047
			public const int connection_failed = 2131230791;
			
			// aapt resource value: 0x7f08003b
			public const int connection_timeout = 2131230779;
			
			// aapt resource value: 0x7f080013
			public const int copyright = 2131230739;
			
			// aapt resource value: 0x7f080037
			public const int delete = 2131230775;
			
			// aapt resource value: 0x7f080022
			public const int disconnectin = 2131230754;
			
			// aapt resource value: 0x7f080005
			public const int dont_allow = 2131230725;
			
			// aapt resource value: 0x7f080036
			public const int edit = 2131230774;
			
			// aapt resource value: 0x7f080031
			public const int edit_connection = 2131230769;
			
			// aapt resource value: 0x7f080043
			public const int eight_bit_grayscale = 2131230787;
			
			// aapt resource value: 0x7f08003c
			public const int error_occured = 2131230780;
			
			// aapt resource value: 0x7f080048
			public const int error_occurred_while_connecting = 2131230792;
			
			// aapt resource value: 0x7f08003a
			public const int error_occurred_while_scanning = 2131230778;
			
			// aapt resource value: 0x7f08002f
			public const int favorite = 2131230767;
			
			// aapt resource value: 0x7f080011
			public const int favorite_empty = 2131230737;
			
			// aapt resource value: 0x7f080042
			public const int fps = 2131230786;
			
			// aapt resource value: 0x7f08006a
			public const int in_collaboration_with = 2131230826;
			
			// aapt resource value: 0x7f08006b
			public const int in_collaboration_with_IXVIVAN = 2131230827;
			
			// aapt resource value: 0x7f08004d
			public const int incorrect_login = 2131230797;
			
			// aapt resource value: 0x7f08004e
			public const int insufficient_credentials = 2131230798;
			
			// aapt resource value: 0x7f080033
			public const int invalid_ip_address = 2131230771;
			
			// aapt resource value: 0x7f080032
			public const int invalid_port = 2131230770;
			
			// aapt resource value: 0x7f080056
			public const int invalid_runtime_version = 2131230806;
			
			// aapt resource value: 0x7f080026
			public const int keep_device_awake_during_connection = 2131230758;
			
			// aapt resource value: 0x7f08004c
			public const int login_title = 2131230796;
			
			// aapt resource value: 0x7f080051
			public const int maximum_connections_exceeded = 2131230801;
			
			// aapt resource value: 0x7f08001b
			public const int misc_section = 2131230747;
			
			// aapt resource value: 0x7f08003d
			public const int name = 2131230781;
			
			// aapt resource value: 0x7f08002c
			public const int nearby = 2131230764;
			
			// aapt resource value: 0x7f080054
			public const int new_version_available = 2131230804;
			
			// aapt resource value: 0x7f080012
			public const int no_hmi_found = 2131230738;
			
			// aapt resource value: 0x7f08004b
			public const int password = 2131230795;
			
			// aapt resource value: 0x7f08003f
			public const int port = 2131230783;
			
			// aapt resource value: 0x7f08001a
			public const int power_mgmt_section = 2131230746;
			
			// aapt resource value: 0x7f080057
			public const int prelogin_string1 = 2131230807;
			
			// aapt resource value: 0x7f080058
			public const int prelogin_string2 = 2131230808;
			
			// aapt resource value: 0x7f080059
			public const int prelogin_string3 = 2131230809;
			
			// aapt resource value: 0x7f08005a
			public const int prelogin_string4 = 2131230810;
			
			// aapt resource value: 0x7f08005b
			public const int prelogin_string5 = 2131230811;
			
			// aapt resource value: 0x7f08005c
			public const int prelogin_string6 = 2131230812;
			
			// aapt resource value: 0x7f080069
			public const int privNotice_section = 2131230825;
			
			// aapt resource value: 0x7f080068
			public const int privNotice_section_title = 2131230824;
			
			// aapt resource value: 0x7f08000d
			public const int quit_button = 2131230733;
			
			// aapt resource value: 0x7f080016
			public const int refresh_button = 2131230742;
			
			// aapt resource value: 0x7f08002e
			public const int remote_servers = 2131230766;
			
			// aapt resource value: 0x7f080040
			public const int resolution = 2131230784;
			
			// aapt resource value: 0x7f08000c
			public const int retry_button = 2131230732;
			
			// aapt resource value: 0x7f080010
			public const int scanning = 2131230736;
			
			// aapt resource value: 0x7f08002d
			public const int search = 2131230765;
			
			// aapt resource value: 0x7f080039
			public const int search_completed = 2131230777;
			
			// aapt resource value: 0x7f080053
			public const int searching = 2131230803;
			
			// aapt resource value: 0x7f080017
			public const int settings_button = 2131230743;
			
			// aapt resource value: 0x7f080029
			public const int show_diagnosis_information = 2131230761;
			
			// aapt resource value: 0x7f080044
			public const int sixteen_bit_rgb565 = 2131230788;
			
			// aapt resource value: 0x7f080000
			public const int toast_discovery_complete = 2131230720;
			
			// aapt resource value: 0x7f080001
			public const int toast_discovery_network_down = 2131230721;
			
			// aapt resource value: 0x7f080002
			public const int toast_discovery_network_fail = 2131230722;
			
			// aapt resource value: 0x7f080027
			public const int touch_audio_feedback = 2131230759;
			
			// aapt resource value: 0x7f080019
			public const int touch_feedback_section = 2131230745;
			
			// aapt resource value: 0x7f080028
			public const int touch_visual_feedback = 2131230760;
			
			// aapt resource value: 0x7f080020
			public const int trial = 2131230752;
			
			// aapt resource value: 0x7f080045
			public const int twentyfour_bit = 2131230789;
			
			// aapt resource value: 0x7f080046
			public const int unknown = 2131230790;
			
			// aapt resource value: 0x7f080009
			public const int unlicensed_dialog_body = 2131230729;
			
			// aapt resource value: 0x7f08000a
			public const int unlicensed_dialog_retry_body = 2131230730;
			
			// aapt resource value: 0x7f080008
			public const int unlicensed_dialog_title = 2131230728;
			
			// aapt resource value: 0x7f080055
			public const int update_to_new_version = 2131230805;
			
			// aapt resource value: 0x7f08001d
			public const int upgrade = 2131230749;
			
			// aapt resource value: 0x7f08001c
			public const int upgrade_section = 2131230748;
			
			// aapt resource value: 0x7f080049
			public const int username = 2131230793;
			
			// aapt resource value: 0x7f08004a
			public const int usernameHint = 2131230794;
			
			// aapt resource value: 0x7f080014
			public const int version = 2131230740;
			
			// aapt resource value: 0x7f08002a
			public const int view_only = 2131230762;
			
			// aapt resource value: 0x7f08002b
			public const int view_only_mode = 2131230763;
			
			// aapt resource value: 0x7f08005d
			public const int warning_agreement_viewonly = 2131230813;
			
			// aapt resource value: 0x7f08006f
			public const int add_entry = 2131230831;
			
			// aapt resource value: 0x7f080070
			public const int add_to_favorites = 2131230832;
			
			// aapt resource value: 0x7f080071
			public const int cancel = 2131230833;
			
			// aapt resource value: 0x7f080072
			public const int company = 2131230834;
			
			// aapt resource value: 0x7f080073
			public const int connection_after_timeout = 2131230835;
			
			// aapt resource value: 0x7f080074
			public const int connection_error = 2131230836;
			
			// aapt resource value: 0x7f080075
			public const int disabled_remote_access = 2131230837;
			
			// aapt resource value: 0x7f080076
			public const int edit_entry = 2131230838;
			
			// aapt resource value: 0x7f080077
			public const int entry_exists = 2131230839;
			
			// aapt resource value: 0x7f080078
			public const int failed_connection_title = 2131230840;
			
			// aapt resource value: 0x7f080079
			public const int incorrect_credentials = 2131230841;
			
			// aapt resource value: 0x7f08007a
			public const int insufficient_rights = 2131230842;
			
			// aapt resource value: 0x7f08007b
			public const int invalid_port_number = 2131230843;
			
			// aapt resource value: 0x7f08007c
			public const int invalid_protocol_version = 2131230844;
			
			// aapt resource value: 0x7f08007d
			public const int login = 2131230845;
			
			// aapt resource value: 0x7f08007e
			public const int login_btn_title = 2131230846;
			
			// aapt resource value: 0x7f08007f
			public const int max_connections = 2131230847;
			
			// aapt resource value: 0x7f080080
			public const int nearby_list_empty_title = 2131230848;
			
			// aapt resource value: 0x7f080081
			public const int nearby_list_populating_title = 2131230849;
			
			// aapt resource value: 0x7f080082
			public const int nearby_scan_title = 2131230850;
			
			// aapt resource value: 0x7f080083
			public const int network_error_title = 2131230851;
			
			// aapt resource value: 0x7f080084
			public const int network_lost_title = 2131230852;
			
			// aapt resource value: 0x7f080085
			public const int network_timeout_title = 2131230853;
			
			// aapt resource value: 0x7f080086
			public const int ok = 2131230854;
			
			// aapt resource value: 0x7f080087
			public const int protocol_error = 2131230855;
			
			// aapt resource value: 0x7f080088
			public const int protocol_error1 = 2131230856;
			
			// aapt resource value: 0x7f080089
			public const int remove = 2131230857;
			
			// aapt resource value: 0x7f08008a
			public const int settings = 2131230858;
			
			// aapt resource value: 0x7f08008b
			public const int update_available = 2131230859;
			
			// aapt resource value: 0x7f08008c
			public const int update_available_body = 2131230860;
			
			// aapt resource value: 0x7f08008d
			public const int view_only_msg = 2131230861;
			
			// aapt resource value: 0x7f08008e
			public const int viewonly_setting = 2131230862;
			
			// aapt resource value: 0x7f08008f
			public const int waiting_connection = 2131230863;
			
			// aapt resource value: 0x7f080090
			public const int warning_checkbox = 2131230864;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
		
		public partial class Style {
			
			// aapt resource value: 0x7f090000
			public const int ActionBar = 2131296256;
			
			// aapt resource value: 0x7f090002
			public const int ActionBarHomeItem = 2131296258;
			
			// aapt resource value: 0x7f090003
			public const int ActionBarHomeLogo = 2131296259;
			
			// aapt resource value: 0x7f090001
			public const int ActionBarItem = 2131296257;
			
			// aapt resource value: 0x7f090004
			public const int ActionBarProgressBar = 2131296260;
			
			// aapt resource value: 0x7f090005
			public const int PreLoginDialogTheme = 2131296261;
			
			// aapt resource value: 0x7f090006
			public const int Theme_NoTitle = 2131296262;
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
		
		public partial class Styleable {
			
			// aapt resource value: { 0x7f010000 }
			public static int[] ActionBar = new int[] {
				2130771968};
			
			// aapt resource value: 0
			public const int ActionBar_title = 0;
			
			static Styleable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Styleable() {
			}
		}
	}
}
#pragma warning restore 1591
