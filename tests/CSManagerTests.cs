/*
 * Drives siin.Net through CSManager.Main, either in this process with the console captured or as a
 * separate dotnet process when the exit code or the producao web service is under test. Dummy
 * commands check the printed reply against a pattern. InnerREPPlus commands read a REP memory file
 * that the test writes beforehand. The producao tests find the service on the port two above
 * verbosity_port and wait for it to come up.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using Xunit;
using lantavex;

/// <summary>siin.Net: CSManager.Main's commands, its error exits and the producao service.</summary>
public class CSManagerTests
{
	/// <summary>
	/// The second user has no id; sendUsers on dummy answers only for the first one, while getBio
	/// returns both.
	/// </summary>
	const string USERS = "[{\"id\":\"1\"},{\"nome\":\"Sem id\"}]";

	/// <summary>Runs CSManager.Main and returns the last line it printed.</summary>
	static string Siin(params string[] args)
	{
		// Console.Out is process-wide, so it is swapped only for the call and restored in finally
		// even when Main throws.
		TextWriter saved = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try {
			CSManager.Main(args);
		} finally {
			Console.SetOut(saved);
		}
		// Trim and a split on '\n' drop trailing blank lines and the '\r' of Windows line ends,
		// leaving the final printed line.
		return output.ToString().Trim().Split('\n').Last().Trim();
	}

	static Process Start(string dir, bool redirect, params string[] args)
	{
		// When redirect is true the caller has to read the streams it needs; when false the child
		// writes to the test's own console.
		ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardError = redirect, RedirectStandardOutput = redirect };
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "siin.Net.dll"));
		foreach (string a in args) {
			info.ArgumentList.Add(a);
		}
		return Process.Start(info);
	}

	static int FreePort()
	{
		// Port 0 lets the system pick a free port, which is released at Stop so the child process
		// can bind it.
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	[Theory]
	[InlineData("getInfo", "^\\{\"teste\":\"1\"\\}$")]
	[InlineData("getTime", "^\\w{3} \\w{3} \\d{2} \\d{2}:\\d{2}:\\d{2} \\S+ \\d{4}$")]
	[InlineData("getEvents", "^\\[\\]$")]
	[InlineData("getUsers", "^\\[\\{\"nome\":\"Fulana Exemplo de Teste\",\"pis\":\"12312311151515\"\\}\\]$")]
	[InlineData("sendUsers", "^\\[\\{\"id\":\"1\",\"cod_error\":0\\}\\]$")]
	[InlineData("getBio", "^\\[\\{\"id\":\"1\",\"templates\":\\{\"template\":\"98260164\"\\}\\},\\{\"nome\":\"Sem id\",\"templates\":\\{\"template\":\"98260164\"\\}\\}\\]$")]
	[InlineData("sendBio", "\"msg\":\"Biometria incluido com sucesso\"")]
	public void DummyCommands(string cmd, string printed)
	{
		// The users file is written to the working folder and passed as the second argument; the
		// remaining arguments are key/value pairs.
		File.WriteAllText("siin-users.json", USERS);
		Assert.Matches(printed, Siin(cmd, "siin-users.json", "modelo", "dummy", "nro", "201", "ip", "127.0.0.1", "porta", "4201"));
	}

	[Fact]
	public void GetEventsFromTheGivenNsr()
	{
		// With nsr 2 only the second record is read; its line yields NSR 000000002, date 05102018
		// and time 1715 (2018-10-05 17:15:00) and PIS 987654321010.
		IfaceTests.Memory("4202", "{\"afd\":[\"000000001305102018085612345678912127d6\",\"000000002305102018171598765432101027d7\"]}");
		string printed = Siin("getEvents", "-", "modelo", "InnerREPPlus", "nro", "202", "ip", "127.0.0.1", "porta", "4202", "nsr", "2");
		Assert.Equal("[{\"cod_leitor\":0,\"afd\":\"000000002305102018171598765432101027d7\",\"nsr\":2,\"pis\":\"987654321010\",\"datahora\":\"2018-10-05 17:15:00\"}]", printed);
	}

	[Fact]
	public void ErrorsEndTheProcess()
	{
		Process p = Start(".", true, "getInfo", "-", "modelo", "nenhum", "nro", "1", "ip", "127.0.0.1", "porta", "1");
		Assert.Contains("modelo invalido", p.StandardError.ReadToEnd());
		p.WaitForExit();
		Assert.Equal(1, p.ExitCode);

		p = Start(".", true, "sendUsers", "nao-existe.json", "modelo", "dummy", "nro", "1", "ip", "127.0.0.1", "porta", "1");
		p.WaitForExit();
		Assert.Equal(10, p.ExitCode);

		// The service's port is taken: producao ends with 0.
		TcpListener taken = new TcpListener(IPAddress.Any, 0);
		taken.Start();
		int port = ((IPEndPoint)taken.LocalEndpoint).Port;
		// The service binds verbosity_port + 2, which is the held port here, and producao still
		// exits with 0.
		p = Start(".", true, "producao", "-", "verbosity_port", (port - 2).ToString());
		// Reading stdout to the end before WaitForExit keeps the child from blocking on a full
		// pipe.
		p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		taken.Stop();
		Assert.Equal(0, p.ExitCode);
	}

	[Fact]
	public async Task ProducaoAnswersRequests()
	{
		int port = FreePort();
		// A fresh working folder makes monitorCS.log and the REP files start empty.
		string dir = Directory.CreateTempSubdirectory().FullName;
		Process p = Start(dir, false, "producao", "-", "verbosity", "4", "verbosity_port", (port - 2).ToString());
		try {
			HttpClient http = new HttpClient();
			string url = "http://localhost:" + port + "/";
			string pars = "?modelo=dummy&nro=301&ip=127.0.0.1&porta=4301";
			string info = null;
			// The service needs time to start; connection errors are retried every 100 ms, up to
			// 150 tries (about 15 s).
			for (int i = 0; i < 150 && info == null; i++) {
				try {
					info = await http.GetStringAsync(url + "getInfo" + pars);
				} catch (HttpRequestException) {
					await Task.Delay(100);
				}
			}
			Assert.Equal("{\"teste\":\"1\"}", info);

			HttpResponseMessage sent = await http.PostAsync(url + "sendUsers" + pars, new StringContent("[{\"id\":\"5\"}]"));
			Assert.Equal("[{\"id\":\"5\",\"cod_error\":0}]", await sent.Content.ReadAsStringAsync());

			// An unknown modelo gives no device, so the service answers 400.
			Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(url + "getInfo?modelo=nenhum&nro=302&ip=127.0.0.1&porta=1")).StatusCode);
			Assert.Contains("Servico web", File.ReadAllText(Path.Combine(dir, "monitorCS.log")));
		} finally {
			// The service loops forever, so it is killed before its folder is removed.
			p.Kill();
			p.WaitForExit();
			Directory.Delete(dir, true);
		}
	}
}
