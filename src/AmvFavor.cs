/*
 * Runs as an add-on launched by a host program with four arguments, shows a licence or trial
 * dialog, and returns an exit code to the host. Main copies the arguments into the static Setting
 * class, and the form reads that shared state. On load, the form reads a remaining-use counter and
 * key from an XML file in the common application data folder and enables buttons to match. OK
 * spends one use, classifies the typed key, writes the state back, reports to a CGI URL and sets
 * Setting.retval, which Main returns once the form closes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;

namespace AmvFavor
{
	/// <summary>
	/// State persisted with XmlSerializer, which needs the public parameterless constructor and
	/// public fields below; a missing or unreadable file yields these defaults.
	/// </summary>
	public class Lcs
	{
		/// <summary>
		/// Joins the folder and file name with a literal backslash, so the path format is
		/// Windows-specific.
		/// </summary>
		private static string getSettingPath()
		{
			string ret;
			ret = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
			ret += @"\tsfav.xml";
			return ret;
		}


		public string lcs="";
		/// <summary>
		/// Stored count before the next OK press; the dialog shows num-1, so a fresh default
		/// displays 20 remaining.
		/// </summary>
		public int num=21;

		public Lcs()
		{
		}
		/// <summary>
		/// Needs exactly 8 characters, read as four two-digit fields that must equal the fixed
		/// values in order; a field that fails to parse or a null key gives false.
		/// </summary>
		public static bool isGoodFavorKey(string key){

			try{
				if (key == null){
					return false;
				}
				if (key.Length != 8){
					return false;
				}
				int valcs;
				valcs = Convert.ToInt32(key.Substring(0,2));
				if (valcs != 18){
					return false;
				}
				valcs = Convert.ToInt32(key.Substring(2,2));
				if (valcs != 36){
					return false;
				}
				valcs = Convert.ToInt32(key.Substring(4,2));
				if (valcs != 54){
					return false;
				}
				valcs = Convert.ToInt32(key.Substring(6,2));
				if (valcs != 71){
					return false;
				}
				return true;
			}catch(Exception ){
				return false;
			}
		}
		/// <summary>
		/// Any failure (no file, bad XML) returns a new default Lcs, so first runs start with num
		/// 21.
		/// </summary>
		public static Lcs ReadSetting ()
		{

			FileStream fs=null;
			Lcs lcs=new Lcs();
			
			try{
				// XMLファイルを読み込んでデシリアライズ
				XmlSerializer serializer = new
					XmlSerializer(typeof(Lcs));
				
				fs = new FileStream(getSettingPath(), FileMode.Open,
					FileAccess.Read);
				lcs = (Lcs) serializer.Deserialize(fs);
				fs.Close();
				return lcs;
			}catch (Exception ){
				return lcs;
			}finally{
				if (fs != null) fs.Close();
			}
		}
		/// <summary>
		/// The file is kept read-only between runs, and StreamWriter cannot open a read-only file,
		/// so the flag is cleared before writing and set again after; all exceptions are swallowed,
		/// and callers get no sign that a save failed.
		/// </summary>
		public static void WriteSetting (Lcs lcs)
		{
			StreamWriter sWriter =null;
			
			try{
				// 書き込まれるXMLファイルが属性Read-Onlyを持っている場合、
				// 属性を標準にしといて、xmlファイルを書き込み後、属性をRead-Onlyに戻す
				if (File.Exists(getSettingPath())){
					FileInfo fi = new FileInfo(getSettingPath());
					fi.Attributes = fi.Attributes & (~FileAttributes.ReadOnly);
				}
				
				// 書き込むオブジェクトの型を指定して
				// XMLSerializerオブジェクトを作成
				XmlSerializer serializer =
					new XmlSerializer(typeof(Lcs));
				
				// XMLファイルを作成して、C#オブジェクトを
				// シリアル化してXMLファイルを保存
				sWriter = new StreamWriter(getSettingPath());
				serializer.Serialize(sWriter, lcs);
				sWriter.Close();

				// 書き込まれるXMLファイルの属性をRead-Onlyにセット
				if (File.Exists(getSettingPath())){
					FileInfo fi = new FileInfo(getSettingPath());
					fi.Attributes = fi.Attributes | FileAttributes.ReadOnly;
				}
			}catch (Exception ){
			}
			
		}
	}

	/// <summary>
	/// Static state shared by Main and Form1; the URL defaults apply only when the host passes
	/// other than four arguments.
	/// </summary>
	public class Setting{
		public static bool isGoodExecte=false;
		public static string ver="";
		public static string cgiurl="http://cgi.example/cgi-bin/";
		public static string appurl = "http://www.example/fav.html";
		public static string bodyLcsKey="";
		/// <summary>
		/// Exit code Main returns; it stays 0 unless btnOK_Click sets 59 or 1, so Cancel or closing
		/// the window returns 0.
		/// </summary>
		public static int retval=0;
		public static Lcs lcs=new Lcs();
	};
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblMsg;
		private System.Windows.Forms.LinkLabel lnkHome;
		private System.Windows.Forms.Panel pnlLcsCtrls;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox tbInput;
		private System.Windows.Forms.Label lblNExec;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblMsg = new System.Windows.Forms.Label();
			this.lnkHome = new System.Windows.Forms.LinkLabel();
			this.pnlLcsCtrls = new System.Windows.Forms.Panel();
			this.lblNExec = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.tbInput = new System.Windows.Forms.TextBox();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.pnlLcsCtrls.SuspendLayout();
			this.SuspendLayout();
			// 
			// lblMsg
			// 
			this.lblMsg.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lblMsg.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.lblMsg.Location = new System.Drawing.Point(8, 8);
			this.lblMsg.Name = "lblMsg";
			this.lblMsg.Size = new System.Drawing.Size(496, 288);
			this.lblMsg.TabIndex = 0;
			this.lblMsg.Text = "lblMsg";
			// 
			// lnkHome
			// 
			this.lnkHome.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.lnkHome.Location = new System.Drawing.Point(16, 304);
			this.lnkHome.Name = "lnkHome";
			this.lnkHome.Size = new System.Drawing.Size(304, 16);
			this.lnkHome.TabIndex = 1;
			this.lnkHome.TabStop = true;
			this.lnkHome.Text = "この拡張モジュールのサイトを開く";
			this.lnkHome.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkHome_LinkClicked);
			// 
			// pnlLcsCtrls
			// 
			this.pnlLcsCtrls.Controls.AddRange(new System.Windows.Forms.Control[] {
																					   this.lblNExec,
																					   this.label1,
																					   this.tbInput,
																					   this.btnCancel,
																					   this.btnOK});
			this.pnlLcsCtrls.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.pnlLcsCtrls.Location = new System.Drawing.Point(16, 328);
			this.pnlLcsCtrls.Name = "pnlLcsCtrls";
			this.pnlLcsCtrls.Size = new System.Drawing.Size(488, 136);
			this.pnlLcsCtrls.TabIndex = 2;
			// 
			// lblNExec
			// 
			this.lblNExec.Location = new System.Drawing.Point(40, 16);
			this.lblNExec.Name = "lblNExec";
			this.lblNExec.Size = new System.Drawing.Size(272, 23);
			this.lblNExec.TabIndex = 4;
			this.lblNExec.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(24, 56);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(168, 23);
			this.label1.TabIndex = 3;
			this.label1.Text = "ライセンスキー";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// tbInput
			// 
			this.tbInput.Location = new System.Drawing.Point(216, 56);
			this.tbInput.Name = "tbInput";
			this.tbInput.PasswordChar = '*';
			this.tbInput.Size = new System.Drawing.Size(168, 23);
			this.tbInput.TabIndex = 2;
			this.tbInput.Text = "";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(360, 104);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(112, 32);
			this.btnCancel.TabIndex = 1;
			this.btnCancel.Text = "キャンセル";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(144, 104);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(184, 32);
			this.btnOK.TabIndex = 0;
			this.btnOK.Text = "btnOK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(456, 304);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(48, 16);
			this.label2.TabIndex = 3;
			this.label2.Text = "V2.20";
			// 
			// Form1
			// 
			this.AcceptButton = this.btnCancel;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(512, 469);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.label2,
																		  this.pnlLcsCtrls,
																		  this.lblMsg,
																		  this.lnkHome});
			this.Name = "Form1";
			this.Text = "A! お好みシーン・プレイリスト拡張モジュール";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.pnlLcsCtrls.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			
			// 引数の数から何かモジュールに渡されたか判定。
			if (args.Length == 4){
				// Argument order is version, site URL, CGI base URL, host key; any other count
				// makes the form show only the standalone notice.
				Setting.isGoodExecte=true;
				Setting.ver = args[0];
				Setting.appurl = args[1];
				Setting.cgiurl = args[2];
				Setting.bodyLcsKey = args[3];
			}else{
				Setting.isGoodExecte=false;
			}

			// Blocks until the form closes, so retval holds whatever the button handlers set.
			Application.Run(new Form1());

			return Setting.retval;

		}
		/// <summary>
		/// Needs 12 characters: the fixed prefix "1357", then five two-digit fields; month must be
		/// 0–12, day 0–31, and the last field must equal the sum of the first field, month and day.
		/// Example: "135701020306" gives 1+2+3=6, matching the last field 06, so it passes; ending
		/// in 05 fails.
		/// </summary>
		public bool isGoodRegistKey(string key){
			try{
				if (key == null){
					return false;
				}
				if (key.Length != 12){
					return false;
				}
				int valcs;
			
				if (key.Substring(0,4) != "1357"){
					return false;
				}
				int wk1=Convert.ToInt32(key.Substring(4,2));
			
				int month=Convert.ToInt32(key.Substring(6,2));
				if (month <0 || 12<month){
					return false;
				}
			
				int day=Convert.ToInt32(key.Substring(8,2));
				if (day <0 || 31<day){
					return false;
				}

				int wk2=Convert.ToInt32(key.Substring(10,2));
				valcs = wk1+month+day;
			
				if (wk2 != valcs){
					return false;
				}
				return true;
			}catch(Exception ){
				return false;
			}
		}

		private void AccessVpInfo(string thisKey)
		{
			System.Net.WebResponse		res=null;
			// Bodyほうのキーが12桁のときは、最初の2文字を落とした8桁を抜き出す
			// （12桁で無いときは Bodyほうのキーをそのまま使う）。
			// Termほうのキーに対しては、なにもしない。
			string blk;
			// Example: "135701020306" sends "57010203", which is characters 2 through 9.
			if (Setting.bodyLcsKey.Length == 12){
				blk = Setting.bodyLcsKey.Substring(2,8);
			}else{
				blk = Setting.bodyLcsKey;
			}

			string url= Setting.cgiurl + "ama-fav.cgi?sv=" +
				Setting.ver + "&blk=" + blk +"&flk="+ thisKey;
			// Set to 0 or 1 by response marker lines and -1 on any exception; its value is not
			// returned.
			int retval=-99;
			try{
				System.Console.WriteLine("AccessVpInfo-URL:{0}", Setting.cgiurl + "ama-fav.cgi");
				
				// Create a new 'WebRequest' object to the mentioned URL.
				System.Net.WebRequest req =System.Net.WebRequest.Create(url);
				// Timeout is in milliseconds: 10 seconds.
				req.Timeout = 10000;
				res = req.GetResponse();
				
				// 応答データを受信するためのStreamを取得
				System.IO.Stream resStream = res.GetResponseStream();
				
				// 受信して表示
				System.Text.Encoding enc =
					System.Text.Encoding.GetEncoding("shift-jis");
				// The response is decoded as Shift-JIS and read line by line; "VP-REP=" lines open
				// a block, "VP-END" closes it, and lines inside are split on backslashes.
				System.IO.StreamReader sr =
					new System.IO.StreamReader(resStream, enc);
				
				bool inVp=false;
				string str;
				// 受信ストリームを1行ごと読み込む
				while((str = sr.ReadLine()) != null){
					System.Console.WriteLine("AccessVpInfo-Resp:{0}", str);
					if(str.StartsWith("VP-REP=0")){
						inVp=true;
						retval=0;
					}
					else if(str.StartsWith("VP-REP=1")){
						inVp=true;
						retval=1;
					}
					else if(str.StartsWith("VP-END")){
						inVp=false;
					}
					else if(inVp){
						// 「\」で分割
						string[] tmp = str.Split('\\');
						if (tmp.Length == 3){
							int vpNumber = Convert.ToInt32(tmp[0]);
							if (tmp[1] == ""){ // シーンモードのときはモジュール側では流さない。
								continue;
							}
						}else{
							continue;	// 3分割以外のときはなにもしない
						}
					}
				}
			}//try
			catch ( Exception ){
				retval=-1;
				System.Console.WriteLine("AccessVpInfo-ERROR");

			}
			finally{
				// stream/socket/connetionのあとしまつ
				if(res != null)res.Close();
			}
		}


		/// <summary>
		/// Without the four launch arguments, only the notice is shown and the key panel is hidden,
		/// so no counter is read or spent.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			if (!Setting.isGoodExecte){
				this.lblMsg.Text = "本ソフトは、『A!動画アルバム ザッパーフル機能版』V7.50以上のソフトにより起動される設計となっています。\r\n単独での起動では動作しません。このAmvFavor.exeを『A!動画アルバム ザッパーフル機能版』V7.50以上のソフトがあるフォルダに入れて、『A!動画アルバム ザッパーフル機能版』を起動願います。\r\n\r\n詳しくは、下記URLをご参照ください。";
				this.pnlLcsCtrls.Visible=false;
				return;
			}
			Setting.lcs=Lcs.ReadSetting();
			this.lblMsg.Text = "『A!お好みシーン・プレイリスト拡張モジュール（AmvFavor.exe）』がA!動画アルバム ザッパーの本体フォルダ内に検出されました。\r\nこの拡張ソフトウエア機能は有償オプションです。\r\n(本体ソフトに同梱された本拡張モジュールが起動されている場合もあります)。\r\n\r\n" +
				"本体ライセンス購入後、必要であれば本拡張モジュールもご購入ください。\r\n\r\n" +
				"1)試用回数は２０回です。\r\n2)A!動画アルバム ザッパーフル機能版の本体ライセンスをレジスト後、\r\n  初めて本拡張モジュールのライセンスの入力が可になります。\r\n  まずは、本体ライセンスのご購入を行ってください。\r\n" +
				"3)なお、この機能が不要な場合、AmvFavor.exeを消去してください。\r\n4)キャンセルを行えば使用回数は減らないので本体ソフトに慣れるまではキャンセルをお薦めします。\r\n\r\n詳しくは、下記URLをご参照ください。";

			// The displayed remaining count is num-1, clamped to 0, because pressing OK decrements
			// num first.
			if (Setting.lcs.num - 1 >= 0){
				this.lblNExec.Text =  "残りの試用可能回数は "+(Setting.lcs.num-1).ToString() + " 回です。";
			}else{
				this.lblNExec.Text =  "残りの試用可能回数は 0 回です。";
			}
			// Four states: trial left with a valid host key allows both; trial left without one
			// allows trial only; none left with a valid key forces register and disables Cancel;
			// none left without one disables OK and input, leaving only Cancel.
			if (Setting.lcs.num - 1 > 0){
				if (this.isGoodRegistKey(Setting.bodyLcsKey)){
					this.btnOK.Text = "試用／レジスト";
				}else{
					this.btnOK.Text = "試用";
					this.tbInput.Enabled = false;
				}
			}else{
				if (this.isGoodRegistKey(Setting.bodyLcsKey)){
					this.btnOK.Text = "レジスト";
					this.btnCancel.Enabled = false;
				}else{
					this.btnOK.Text = "レジスト";
					this.tbInput.Enabled = false;
					this.btnOK.Enabled = false;
				}
			}
			this.btnCancel.Focus();

		}


		private void lnkHome_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Opens the site URL through the shell, using the host-supplied URL when one was
			// passed.
			System.Diagnostics.Process.Start(Setting.appurl);
			lnkHome.LinkVisited = true;
		}

		/// <summary>
		/// num drops first and never below 0. Then a valid 8-digit key is stored with exit code 59;
		/// otherwise, if uses remain, the trial marker is stored with 59; otherwise the key is
		/// cleared with exit code 1. Example: num 1 becomes 0, so a bad key lands in the last
		/// branch. State is always saved and reported before closing.
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			if (Setting.lcs.num > 0){
				Setting.lcs.num --;
			}
			if (Lcs.isGoodFavorKey(this.tbInput.Text)){
				Setting.lcs.lcs = this.tbInput.Text;
				Setting.retval = 59;
				MessageBox.Show("レジストされました。","",MessageBoxButtons.OK, MessageBoxIcon.Information);	
			}else if (Setting.lcs.num > 0){
				Setting.lcs.lcs = "4321";
				Setting.retval = 59;
				if (this.isGoodRegistKey(Setting.bodyLcsKey)){
					MessageBox.Show("入力が正しくありませんでした。試用します。","",MessageBoxButtons.OK, MessageBoxIcon.Information);	
				}else{
					MessageBox.Show("試用します。", "", MessageBoxButtons.OK, MessageBoxIcon.Information);	
				}
			}else{
				Setting.lcs.lcs = "";
				Setting.retval = 1;
				MessageBox.Show("入力が正しくありませんでした。", null, MessageBoxButtons.OK, MessageBoxIcon.Error);	
			}
			Lcs.WriteSetting(Setting.lcs);
			AccessVpInfo(tbInput.Text);
			this.Close();
		}

		/// <summary>
		/// Leaves num and the file untouched, reports "cancel" instead of a key, and leaves exit
		/// code 0.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show("キャンセルボタンが押されました。", null, MessageBoxButtons.OK, MessageBoxIcon.Information);	
			AccessVpInfo("cancel");
			this.Close();

		}
	}
}
