using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Xunit;
using lantavex;

// Devices are cached by nro and the console is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs as the native host calls them: IfaceX(json), then GetPtr and PtrToStringAnsi on the
/// reply. The REPs are memory files that each test writes.
/// </summary>
public class IfaceTests
{
	/// <summary>
	/// The three models use separate nro and porta values, so each has its own cached device and
	/// memory file.
	/// </summary>
	const string DUMMY = "{\"modelo\":\"dummy\",\"nro\":101,\"ip\":\"127.0.0.1\",\"porta\":\"4101\"}";
	const string PLUS = "{\"modelo\":\"InnerREPPlus\",\"nro\":102,\"ip\":\"127.0.0.1\",\"porta\":\"4102\"}";
	const string OLD = "{\"modelo\":\"InnerREP\",\"nro\":103,\"ip\":\"127.0.0.1\",\"porta\":\"4103\"}";
	const string PUNCH1 = "000000001305102018085612345678912127d6";
	const string PUNCH2 = "000000002305102018171598765432101027d7";

	internal static string Reply(int ret)
	{
		// A zero handle has no string behind it, so it fails the test here instead of being
		// marshalled.
		Assert.NotEqual(0, ret);
		return Marshal.PtrToStringAnsi((IntPtr)NativeDevice.GetPtr(ret));
	}

	internal static void Memory(string porta, string json)
	{
		File.WriteAllText("rep-127.0.0.1-" + porta + ".json", json);
	}

	static JObject ReadMemory(string porta)
	{
		return JObject.Parse(File.ReadAllText("rep-127.0.0.1-" + porta + ".json"));
	}

	static string With(string config, string key, object value)
	{
		// Returns a changed copy; nesting two calls sets two keys, as the nro and cpf overrides
		// below do.
		JObject o = JObject.Parse(config);
		o[key] = JToken.FromObject(value);
		return o.ToString();
	}

	static string Ctx(string config, string users)
	{
		// Jobs that take users expect a two-element array: the config first, then the user list.
		return "[" + config + "," + users + "]";
	}

	static string[] Pis(JObject memory)
	{
		// Gives the PIS of the stored employees in file order, so the asserts check both which
		// employees remain and their order.
		return memory["empregados"].Select(e => (string)e["pis"]).ToArray();
	}

	[Fact]
	public void GetInfo()
	{
		Assert.Equal("1", (string)JObject.Parse(Reply(NativeDevice.IfaceGetInfo(DUMMY)))["teste"]);

		Memory("4102", "{\"papel\":4,\"firmware\":\"1.2\",\"serial\":\"S1\"}");
		JObject plus = JObject.Parse(Reply(NativeDevice.IfaceGetInfo(PLUS)));
		// papel 4 maps to the printer text "~250 marcacoes".
		Assert.Equal("~250 marcacoes", (string)plus["printer"]);
		Assert.Equal("1.2", (string)plus["firmware"]);
		Assert.Equal("S1", (string)plus["serial"]);

		Memory("4103", "{\"papel\":0}");
		// The older SDK reports printer 1 as 0 when papel is 0, which the driver turns into "sem
		// papel".
		Assert.Equal("Impressora 1 sem papel", (string)JObject.Parse(Reply(NativeDevice.IfaceGetInfo(OLD)))["status"]);
	}

	[Fact]
	public void GetInfoRejectedParameters()
	{
		// A CPF with a wrong check digit makes open() fail, so nothing is added.
		string badCpf = With(With(PLUS, "nro", 104), "cpf", "10000000018");
		Assert.Null(JObject.Parse(Reply(NativeDevice.IfaceGetInfo(badCpf)))["printer"]);

		// A porta that is not a number falls back to 54999.
		Memory("54999", "{\"papel\":3}");
		string oldDefault = With(With(OLD, "nro", 105), "porta", "abc");
		Assert.Equal("Impressora 1 e 2 Ok", (string)JObject.Parse(Reply(NativeDevice.IfaceGetInfo(oldDefault)))["status"]);
	}

	[Fact]
	public void GetTime()
	{
		// The REP clock is now plus the stored relogio seconds, and IfaceGetTime returns Unix
		// seconds; ±5 s allows for run time.
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		Assert.InRange(NativeDevice.IfaceGetTime(DUMMY), now - 5, now + 5);

		Memory("4102", "{\"relogio\":3600}");
		Assert.InRange(NativeDevice.IfaceGetTime(PLUS), now + 3595, now + 3605);

		Memory("4103", "{\"relogio\":-60}");
		Assert.InRange(NativeDevice.IfaceGetTime(OLD), now - 65, now - 55);
	}

	[Fact]
	public void SetTime()
	{
		Assert.Equal(1, NativeDevice.IfaceSetTime(DUMMY));

		Memory("4102", "{\"relogio\":100}");
		// The Plus SDK adds diff to the stored offset: 100 + 30 = 130.
		Assert.Equal(1, NativeDevice.IfaceSetTime(With(PLUS, "diff", 30)));
		Assert.Equal(130, (int)ReadMemory("4102")["relogio"]);

		Memory("4103", "{\"relogio\":100}");
		// The older SDK only resets the clock, so the offset becomes 0 whatever it was.
		Assert.Equal(1, NativeDevice.IfaceSetTime(OLD));
		Assert.Equal(0, (int)ReadMemory("4103")["relogio"]);
	}

	[Fact]
	public void GetEvents()
	{
		Assert.Equal("[]", Reply(NativeDevice.IfaceGetEvents(DUMMY)));

		Memory("4102", "{\"afd\":[\"" + PUNCH1 + "\",\"" + PUNCH2 + "\"]}");
		JArray plus = JArray.Parse(Reply(NativeDevice.IfaceGetEvents(With(PLUS, "nsr", 1))));
		Assert.Equal(new[] { 1, 2 }, plus.Select(e => (int)e["nsr"]));
		Assert.Equal("123456789121", (string)plus[0]["pis"]);
		Assert.Equal("2018-10-05 08:56:00", (string)plus[0]["datahora"]);
		Assert.Equal("2018-10-05 17:15:00", (string)plus[1]["datahora"]);
		Assert.Equal("987654321010", (string)plus[1]["pis"]);

		Memory("4103", "{\"afd\":[\"" + PUNCH1 + "\",\"" + PUNCH2 + "\"]}");
		JArray old = JArray.Parse(Reply(NativeDevice.IfaceGetEvents(With(OLD, "nsr", 1))));
		Assert.Equal(new[] { "1", "2" }, old.Select(e => (string)e["nsr"]));
		Assert.Equal("987654321010", (string)old[1]["pis"]);
		Assert.Equal(PUNCH1, (string)old[0]["afd"]);
	}

	[Fact]
	public void GetEventsGoesOnFromTheEndOfMemory()
	{
		// A new nro and porta keep the last NSR read by other tests from affecting this device.
		string cfg = With(With(PLUS, "nro", 106), "porta", "4106");
		Memory("4106", "{\"afd\":[\"" + PUNCH1 + "\"]}");
		Assert.Single(JArray.Parse(Reply(NativeDevice.IfaceGetEvents(With(cfg, "nsr", 1)))));

		// Without "nsr" the next run starts after the last record read, and a missing record
		// leaves it there.
		Assert.Equal("[]", Reply(NativeDevice.IfaceGetEvents(cfg)));
		Memory("4106", "{\"afd\":[\"" + PUNCH1 + "\",\"" + PUNCH2 + "\"]}");
		// The previous run left NSR 2 as the next to read; once it exists it is the only record
		// returned.
		JArray next = JArray.Parse(Reply(NativeDevice.IfaceGetEvents(cfg)));
		Assert.Equal(2, (int)next.Single()["nsr"]);
	}

	[Fact]
	public void GetEventsAfterAFailedReadStartsAgain()
	{
		string cfg = With(With(PLUS, "nro", 110), "porta", "4110");
		// A line too short to decode fails the read; the driver returns 0.
		Memory("4110", "{\"afd\":[\"" + PUNCH1 + "\",\"0000000023\"]}");
		NativeDevice.IfaceGetEvents(With(cfg, "nsr", 1));
		Memory("4110", "{\"afd\":[\"" + PUNCH1 + "\",\"" + PUNCH2 + "\"]}");
		// After the failed read the next start stays at NSR 1, so both records come back.
		Assert.Equal(new[] { 1, 2 }, JArray.Parse(Reply(NativeDevice.IfaceGetEvents(cfg))).Select(e => (int)e["nsr"]));
	}

	[Fact]
	public async Task NewDeviceFromManyThreadsAtOnce()
	{
		// Each round asks for a device not yet cached from eight threads released together.
		for (int nro = 120; nro < 150; nro++) {
			string cfg = With(DUMMY, "nro", nro);
			// The barrier releases all eight threads together; LongRunning gives each task its own
			// thread, so all eight can block at the barrier at once.
			Barrier start = new Barrier(8);
			await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Factory.StartNew(() => {
				start.SignalAndWait();
				// The replies are not checked; the round passes when no call throws while the same
				// nro is being added to the cache from eight threads.
				NativeDevice.IfaceGetInfo(cfg);
			}, TaskCreationOptions.LongRunning)));
		}
	}

	[Fact]
	public void GetUsers()
	{
		// The dummy answers a fixed user, while both REP SDKs here answer an empty list.
		Assert.Equal("12312311151515", (string)JArray.Parse(Reply(NativeDevice.IfaceGetUsers(DUMMY)))[0]["pis"]);
		Assert.Equal("[]", Reply(NativeDevice.IfaceGetUsers(PLUS)));
		Assert.Equal("[]", Reply(NativeDevice.IfaceGetUsers(OLD)));
	}

	[Fact]
	public void SendUsers()
	{
		JArray dummy = JArray.Parse(Reply(NativeDevice.IfaceSendUsers(Ctx(DUMMY, "[{\"id\":\"7\"},{\"nome\":\"Sem id\"}]"))));
		// Only the entry with an id gets a result.
		Assert.Equal("7", (string)dummy.Single()["id"]);

		Memory("4102", "{}");
		string user = "{\"nome\":\"Maria da Silva Nogueira\",\"pis\":\"123456789121\",\"cracha\":\"11\",\"verificar_biometria\":\"1\",\"tipo_operacao\":\"1\"}";
		JArray plus = JArray.Parse(Reply(NativeDevice.IfaceSendUsers(Ctx(PLUS, "[" + user + "]"))));
		Assert.Equal(0, (int)plus.Single()["cod_error"]);
		Assert.Equal("Maria da Silva Nogueira", (string)ReadMemory("4102")["empregados"][0]["nome"]);

		Memory("4103", "{}");
		string bad = "{\"nome\":\"Jose\",\"pis\":\"12\",\"cracha\":\"12\"}";
		JArray old = JArray.Parse(Reply(NativeDevice.IfaceSendUsers(Ctx(OLD, "[" + user + "," + bad + ",{\"pis\":\"1\"}]"))));
		// PIS "12" fails the SDK's 11-to-12-digit check; the entry with no nome is rejected as
		// FALTA_PARAMETRO, and only the valid user is stored.
		Assert.Equal(new[] { Result.OK, Result.ERRO_INSERT_PIS, Result.FALTA_PARAMETRO }, old.Select(r => (int)r["cod_error"]));
		Assert.Equal(new[] { "123456789121" }, Pis(ReadMemory("4103")));
	}

	[Fact]
	public void SendUsersSplitsInsertsAndDeletes()
	{
		Memory("4102", "{\"empregados\":[{\"pis\":\"111111111111\",\"nome\":\"Ana\",\"cracha\":\"1\"}]}");
		// tipo_operacao 1 inserts and 3 deletes; the results keep the order of the input list.
		string users = "[{\"nome\":\"Bia\",\"pis\":\"222222222222\",\"cracha\":\"2\",\"verificar_biometria\":\"0\",\"tipo_operacao\":\"1\"}," +
			"{\"pis\":\"111111111111\",\"tipo_operacao\":\"3\"},{\"pis\":\"1\",\"tipo_operacao\":\"3\"}]";
		JArray res = JArray.Parse(Reply(NativeDevice.IfaceSendUsers(Ctx(PLUS, users))));
		Assert.Equal(new[] { "222222222222:0", "111111111111:0", "1:" + Result.ERRO_DELETE },
			res.Select(r => r["pis"] + ":" + r["cod_error"]));
		Assert.Equal(new[] { "222222222222" }, Pis(ReadMemory("4102")));
	}

	[Fact]
	public void SendUsersMapsTheSdkInsertCodes()
	{
		Memory("4102", "{}");
		string[] users = {
			"{\"nome\":\"\",\"pis\":\"100000000001\",\"cracha\":\"1\"}",
			"{\"nome\":\"B\",\"pis\":\"10000000000X\",\"cracha\":\"2\"}",
			"{\"nome\":\"C\",\"pis\":\"100000000003\",\"cracha\":\"3a\"}",
			"{\"nome\":\"D\",\"pis\":\"100000000004\",\"cracha\":\"4\"}",
			"{\"nome\":\"E\",\"pis\":\"100000000004\",\"cracha\":\"5\"}",
			"{\"nome\":\"F\",\"pis\":\"100000000006\",\"cracha\":\"4\"}" };
		// The two driver fields are added inside each object by replacing its closing brace.
		string list = "[" + string.Join(",", users.Select(u => u.Replace("}", ",\"verificar_biometria\":\"1\",\"tipo_operacao\":\"1\"}"))) + "]";
		JArray res = JArray.Parse(Reply(NativeDevice.IfaceSendUsers(Ctx(PLUS, list))));
		Assert.Equal(new[] { Result.ERRO_INSERT_NOME, Result.ERRO_INSERT_PIS, Result.ERRO_INSERT_CRACHA, Result.OK,
			Result.PIS_REPETIDO, Result.CRACHA_REPETIDO }, res.Select(r => (int)r["cod_error"]));
		// An SDK code with no mapping becomes the general insert error.
		Assert.Equal(Result.ERRO_INSERT, TopdataREP.GetResIncluirEmpregado(99));
	}

	[Fact]
	public void GetBio()
	{
		Assert.Equal("98260164", (string)JArray.Parse(Reply(NativeDevice.IfaceGetBio(Ctx(DUMMY, "[{\"pis\":\"1\"}]"))))[0]["templates"]["template"]);

		// Templates go to the user with the same PIS; LerTemplate2 adds a second one when stored.
		Memory("4102", "{\"empregados\":[{\"pis\":\"222222222222\",\"templates\":[\"T2\"]}," +
			"{\"pis\":\"111111111111\",\"templates\":[\"T1a\",\"T1b\"]},{\"pis\":\"333333333333\",\"templates\":[]}]}");
		// Replies follow the request order, not the memory order; 333333333333 has no templates,
		// so the SDK leaves it out of its results.
		JArray plus = JArray.Parse(Reply(NativeDevice.IfaceGetBio(Ctx(PLUS, "[{\"pis\":\"111111111111\"},{\"pis\":\"222222222222\"},{\"pis\":\"333333333333\"},{\"nome\":\"x\"}]"))));
		Assert.Equal(new[] { "T1a", "T1b" }, plus[0]["templates"].Select(t => (string)t["template"]));
		Assert.Equal("T2", (string)plus[1]["templates"].Single()["template"]);
		Assert.Null(plus[2]["templates"]);

		Assert.Null(JArray.Parse(Reply(NativeDevice.IfaceGetBio(Ctx(OLD, "[{\"pis\":\"1\"}]"))))[0]["templates"]);
	}

	[Fact]
	public void SendBio()
	{
		Assert.Equal("Biometria incluido com sucesso", (string)JArray.Parse(Reply(NativeDevice.IfaceSendBio(Ctx(DUMMY, "[]"))))[0]["msg"]);
		Assert.Equal("[]", Reply(NativeDevice.IfaceSendBio(Ctx(PLUS, "[{\"pis\":\"1\"}]"))));
		Assert.Equal("[]", Reply(NativeDevice.IfaceSendBio(Ctx(OLD, "[{\"pis\":\"1\"}]"))));
	}

	[Fact]
	public void GetModels()
	{
		string models = Reply(NativeDevice.IfaceGetModels("{}"));
		// Model names are joined with '|' and the list ends with a trailing '|'.
		Assert.Equal("printpoint2|printpoint3|smart|miniprint|InnerREPPlus|topdata|InnerREP|dummy|dotnet|", models);
	}

	[Fact]
	public void CommandLinePrintsTheReply()
	{
		// The solrono.Net build output is found by swapping the tests/bin part of this test's own
		// output path.
		string bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("solrono.Net", "bin"));
		ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string a in new[] { Path.Combine(bin, "solrono.Net.dll"), "GetInfo", "-", "modelo", "dummy", "nro", "1", "ip", "127.0.0.1", "porta", "1" }) {
			info.ArgumentList.Add(a);
		}
		Process p = Process.Start(info);
		string printed = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		Assert.Equal("1", (string)JObject.Parse(printed)["teste"]);
	}

	[Fact]
	public void BadJsonAndUnknownModels()
	{
		// Text that does not parse as JSON gives 2, not a handle to a reply.
		Assert.Equal(2, NativeDevice.IfaceGetInfo("{nro:"));
		Assert.Equal(2, NativeDevice.IfaceSendUsers("[{"));
		// The Dimep row has no class here, and a name in no row selects nothing.
		Assert.Equal(0, NativeDevice.IfaceGetInfo(With(With(DUMMY, "nro", 109), "modelo", "printpoint3")));
		Assert.Equal(0, NativeDevice.IfaceGetUsers(With(With(DUMMY, "nro", 107), "modelo", "nenhum")));
		// A config with no ip or porta gives 0.
		Assert.Equal(0, NativeDevice.IfaceGetTime("{\"modelo\":\"dummy\",\"nro\":108}"));
	}

	[Fact]
	public void VerbosityFromConfig()
	{
		Assert.Equal(Log.Verbosity.DEBUG, new Dummy(JObject.Parse("{\"nro\":1,\"verbosity\":\"5\"}")).Level);
		// A verbosity that is not a number, or no verbosity at all, leaves the level at INFO.
		Assert.Equal(Log.Verbosity.INFO, new Dummy(JObject.Parse("{\"nro\":1,\"verbosity\":\"alto\"}")).Level);
		Assert.Equal(Log.Verbosity.INFO, new Dummy(JObject.Parse("{\"nro\":1}")).Level);
	}

	[Fact]
	public void ResultMessages()
	{
		Assert.Equal("Falta parametro 'PIS'", Result.GetMsg(Result.FALTA_PARAMETRO_PIS));
		Assert.Equal("Cracha repetido na lista", Result.GetMsg(Result.CRACHA_REPETIDO));
		Assert.Equal("Ok", Result.GetMsg(Result.OK));
		// A code with no message of its own gives "Erro".
		Assert.Equal("Erro", Result.GetMsg(-3));
	}
}
