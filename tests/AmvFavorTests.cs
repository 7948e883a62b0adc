using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The jobs share tsfav.xml and the static Setting: no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AmvFavor.Tests
{
	// Each test starts the module as the host does, on a deleted tsfav.xml and a fresh process's state,
	// with an HttpListener on a loopback port as the maker's server.
	public class JobTests : IDisposable
	{
		const string HostKey = "ABCDEFGHIJKL";	// 12 characters, not a registered host key
		static readonly string settingPath = (string)typeof(Lcs).GetMethod("getSettingPath", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		HttpListener server = new HttpListener();
		string cgiurl;
		string request;

		public JobTests()
		{
			File.Delete(settingPath);
			Setting.retval = 0;
			Setting.lcs = new Lcs();
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			cgiurl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/cgi-bin/";
			probe.Stop();
			server.Prefixes.Add(cgiurl);
			server.Start();
			server.GetContextAsync().ContinueWith(t => {
				request = t.Result.Request.RawUrl;
				byte[] body = Encoding.GetEncoding("shift-jis").GetBytes("VP-REP=0\r\n1\\7.50\\\r\nVP-END\r\n");
				t.Result.Response.OutputStream.Write(body, 0, body.Length);
				t.Result.Response.Close();
			});
		}

		public void Dispose()
		{
			server.Close();
		}

		string[] HostArgs
		{
			get { return new string[]{"7.50", "http://127.0.0.1/fav.html", cgiurl, HostKey}; }
		}

		static Control Find(Form form, string name)
		{
			return form.Controls.Find(name, true)[0];
		}

		// Clicks after the timer's Tick has returned, so that the timer can close the MessageBox the click opens.
		static void Click(Form form, string name)
		{
			form.BeginInvoke((Action)((Button)Find(form, name)).PerformClick);
		}

		// Runs Form1's Main; act gets the form once it is up, and each MessageBox is closed.
		// A form that is still open after 10 s is closed, so that a broken job fails instead of hanging.
		static int Main(string[] args, Action<Form> act)
		{
			Timer timer = new Timer();
			timer.Interval = 100;
			bool acted = false;
			int ticks = 0;
			timer.Tick += delegate {
				if (++ticks == 100){
					Application.ExitThread();
				}
				foreach (Form f in Application.OpenForms){
					if (!(f is Form1)){
						f.Close();
						return;
					}
				}
				if (!acted && Application.OpenForms.Count == 1){
					acted = true;
					act(Application.OpenForms[0]);
				}
			};
			timer.Start();
			try{
				return (int)typeof(Form1).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[]{args});
			}finally{
				timer.Dispose();
			}
		}

		[Fact]
		public void StartAloneHidesLicencePanel()
		{
			bool formVisible = false, panelVisible = true;
			int ret = Main(new string[0], form => {
				formVisible = form.Visible;
				panelVisible = Find(form, "pnlLcsCtrls").Visible;
				form.Close();
			});
			Assert.True(formVisible);
			Assert.False(panelVisible);
			Assert.Equal(0, ret);
		}

		[Fact]
		public void StartFromHostOffersTrial()
		{
			string nexec = null, ok = null;
			bool keyEnabled = true;
			Main(HostArgs, form => {
				nexec = Find(form, "lblNExec").Text;
				ok = Find(form, "btnOK").Text;
				keyEnabled = Find(form, "tbInput").Enabled;
				form.Close();
			});
			Assert.Equal("残りの試用可能回数は 20 回です。", nexec);
			Assert.Equal("試用", ok);
			Assert.False(keyEnabled);
		}

		[Fact]
		public void TrialOkReturns59AndCountsTheTrial()
		{
			int ret = Main(HostArgs, form => Click(form, "btnOK"));
			Assert.Equal(59, ret);
			Lcs saved = Lcs.ReadSetting();
			Assert.Equal(20, saved.num);
			Assert.Equal("4321", saved.lcs);
			Assert.Equal("/cgi-bin/ama-fav.cgi?sv=7.50&blk=CDEFGHIJ&flk=", request);
		}

		[Fact]
		public void CancelReturns0AndWritesNoSetting()
		{
			int ret = Main(HostArgs, form => Click(form, "btnCancel"));
			Assert.Equal(0, ret);
			Assert.False(File.Exists(settingPath));
			Assert.Equal("/cgi-bin/ama-fav.cgi?sv=7.50&blk=CDEFGHIJ&flk=cancel", request);
		}

		[Fact]
		public void UsedUpTrialsDisableOk()
		{
			Lcs last = new Lcs();
			last.num = 1;
			Lcs.WriteSetting(last);
			string nexec = null;
			bool okEnabled = true;
			Main(HostArgs, form => {
				nexec = Find(form, "lblNExec").Text;
				okEnabled = Find(form, "btnOK").Enabled;
				form.Close();
			});
			Assert.Equal("残りの試用可能回数は 0 回です。", nexec);
			Assert.False(okEnabled);
		}

		[Fact]
		public void MissingSettingGives21()
		{
			Assert.Equal(21, Lcs.ReadSetting().num);
		}
	}

	// Malformed keys, one for each check; none of them passes.
	public class KeyRuleTests
	{
		[Theory]
		[InlineData(null)]
		[InlineData("1836547")]		// length
		[InlineData("19365471")]	// first pair
		[InlineData("18375471")]	// second pair
		[InlineData("18365571")]	// third pair
		[InlineData("18365472")]	// fourth pair
		[InlineData("18x65471")]	// not digits
		public void FavorKeyRefusesMalformed(string key)
		{
			Assert.False(Lcs.isGoodFavorKey(key));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("13570101010")]		// length
		[InlineData("246801010103")]	// prefix
		[InlineData("135701130115")]	// month over 12
		[InlineData("135701013234")]	// day over 31
		[InlineData("135701010104")]	// check digits
		[InlineData("1357x1010103")]	// not digits
		public void RegistKeyRefusesMalformed(string key)
		{
			using (Form1 form = new Form1()){
				Assert.False(form.isGoodRegistKey(key));
			}
		}
	}
}
