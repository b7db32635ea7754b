/*
 * Drives the newer time-clock model through InnerRepPlusSDK, which open configures per call from
 * ip, porta and an optional cpf setting. Each public operation builds its own SDK object and
 * returns quietly if open gives null. Replies are read in the order the SDK exposes them: request,
 * then poll or check the status, then read the fields. Event collection walks NSRs from currentNSR
 * and decodes each line with decodeAFD. User upload builds an inclusion list and an exclusion
 * list, sends each as one batch and logs the per-entry outcomes through handleEnviarLista.
 * Biometric download matches the returned templates back to the input users by PIS.
 */
using System;
using System.Threading;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sdk_Inner_Rep;

namespace lantavex
{
	//=================================================================================
	//                           class TOPDATA REP PLUS
	//=================================================================================

	public class TopdataREP : NativeDevice
	{
		/// <summary>
		/// Static, so shared by all instances: both are 0 until the first TopdataREP is
		/// constructed, which sets them to 4 and 1 for every instance.
		/// </summary>
		static int AGUARDANDO = 0;
		static int ERRO = 0;

		/// <summary>
		/// GetInfo indexes this array directly with LerStatusPapel's return value, so that value
		/// must fall between 0 and 7.
		/// </summary>
		string[] status_printer = new string[] { "sem papel", "impresssora inativa", "impressora aberta",
			"papel enroscado", "~250 marcacoes", "~750 marcacoes", "~1500 marcacoes", "~4000 marcacoes" };

		/// <summary>
		/// A config "cpf" key replaces cpf; chave has no config override in this class.
		/// </summary>
		string cpf = "10000000019";
		string chave = "**AUTENTICACAO**";

		public TopdataREP(JObject c) : base(c)
		{
			AGUARDANDO = 4;
			ERRO = 1;

			ip   = c.GetValue("ip").ToString();
			port = c.GetValue("porta").ToString();

			if (c.ContainsKey("cpf")) {
				cpf = c.GetValue("cpf").ToString();
			}

			verboseDEBUG("init: " + ip + ":" + port + "  CPF: " + cpf);
		}

		/// <summary>
		/// Int32.Parse throws FormatException if porta is not a number. Only the parameter call's
		/// code is checked: 6, 1 and 2 are logged as CPF, IP and key errors and yield null, and any
		/// other value returns the configured object.
		/// </summary>
		InnerRepPlusSDK open()
		{
			InnerRepPlusSDK sdk = new InnerRepPlusSDK();

			// Rede TCP
			int ret = sdk.DefinirModeloRede(0);

			// Parametrizar comunicacao
			ret = sdk.DefinirParametrosComunicacao(cpf, ip, chave, 0);
			sdk.DefinirPortaComunicacao(Int32.Parse(port));

			if (ret == 6) {
				verboseERROR("CPF invalido: " + cpf);
				return null;
			} else if (ret == 1) {
				verboseERROR("IP invalido: " + ip);
				return null;
			} else if (ret == 2) {
				verboseERROR("Erro chave: " + chave);
				return null;
			}

			verboseDEBUG("Definir parametros OK");

			return sdk;
		}

		/// <summary>
		/// Used by both device classes to turn an SDK inclusion code into a Result code. Some codes
		/// share a result: 9 and 12 both give CRACHA_REPETIDO, and 3 and 14 both give
		/// ERRO_INSERT_CRACHA. Any code not listed, such as 7, yields ERRO_INSERT.
		/// </summary>
		public static int GetResIncluirEmpregado(int ret)
		{
			switch (ret) {
				case 0:  return Result.OK;
				case 1:  return Result.ERRO_INSERT_NOME;
				case 2:  return Result.ERRO_INSERT_PIS;
				case 3:  return Result.ERRO_INSERT_CRACHA;
				case 8:  return Result.PIS_REPETIDO;
				case 9:  return Result.CRACHA_REPETIDO;
				case 10: return Result.LIMITE_USUARIOS_ATINGIDO;
				case 11: return Result.ERRO_COMUNICACAO;
				case 12: return Result.CRACHA_REPETIDO;
				case 14: return Result.ERRO_INSERT_CRACHA;
				case 15: return Result.NOME_INVALIDO;

				default: return Result.ERRO_INSERT;
			}
		}


		/// <summary>
		/// Walks the SDK's reply to a list just sent. For each index below LerQuantidade,
		/// LerResultado(c) is called before LerPis and LerStatus, which then read that entry. Every
		/// entry, successful or not, goes to verboseERROR. The return value is the count the device
		/// reported, which callers print against the number queued.
		/// </summary>
		private int handleEnviarLista(InnerRepPlusSDK innerRep, string operacao, JArray results)
		{
			int qtd = innerRep.LerQuantidade();

			for (int c = 0; c < qtd; c++) {
				int ret = innerRep.LerResultado(c);
				string pis = innerRep.LerPis();
				int stat = innerRep.LerStatus();

				string msg;
				if (stat == 0) {
					msg = "PIS: " + pis + " " + operacao + " OK.";
				} else if (stat == 1) {
					msg = "PIS: " + pis + " alteracao OK. (" + operacao + ")";
				} else if (stat == 2) {
					msg = "PIS: " + pis + " base cheia.";
				} else if (stat == 3) {
					msg = "PIS: " + pis + " sem alteracoes.";
				} else if (stat == 4) {
					msg = "PIS: " + pis + " " + operacao + " nao realizada.";
				} else if (stat == 5) {
					msg = "REP sem empregador.";
				} else if (stat == 6) {
					msg = "PIS: " + pis + " Erro " + operacao;
				} else if (stat == 200) {
					msg = "CPF nao cadastrado.";
				} else {
					msg = "PIS: " + pis + " erro desconhecido.";
				}

				verboseERROR(msg);
			}

			return qtd;
		}


		/// <summary>
		/// Positions follow the sample above: 0-8 NSR, 9 record type, 10-17 date as ddMMyyyy, 18-21
		/// time as HHmm, 22-33 PIS. Records of every type get cod_leitor (config "codigo", or 0),
		/// the trimmed line and the numeric NSR. Type 3 also gets the PIS and the date rebuilt as
		/// yyyy-MM-dd HH:mm:00, with the seconds fixed at zero.
		/// </summary>
		private void decodeAFD(JArray offs, string line)
		{
			JObject obj = new JObject();

			/* example second line:
			              000000273 3 05102018 0856         123456789121 27d60847
			                 --------------------------------------------------------------
	             AFD-LINHA:  000000273 3 05102018 085600000       123456789121
	                         012345678 901234567 890123456 78901234 5678901234
	                                1          2          3          4          5             */

			string sep, pis, datahora;
			int nsr = 0;
			int cod_leitor = 0;

			if (config.ContainsKey("codigo")) {
				cod_leitor = Int32.Parse(config.GetValue("codigo").ToString());
			}

			nsr = Int32.Parse(line.Substring(0, 9));
			sep = line.Substring(9, 1);

			obj.Add("cod_leitor", cod_leitor);
			obj.Add("afd", line.Trim());
			obj.Add("nsr", nsr);

			if (sep == "3") {
				datahora = line.Substring(14, 4) + "-" + line.Substring(12, 2) + "-" + line.Substring(10, 2) +
						   " " + line.Substring(18, 2) + ":" + line.Substring(20, 2) + ":00";

            	pis = line.Substring(22, 12);

				obj.Add("pis", pis);
				obj.Add("datahora", datahora);
			}

			offs.Add(obj);
		}

		/// <summary>
		/// An empty key array gives true.
		/// </summary>
		bool ContainsKeys(JObject obj, string[] keys)
		{
			foreach (string s in keys) {
				if (!obj.ContainsKey(s)) {
					return false;
				}
			}

			return true;
		}


		/// <summary>
		/// Users lacking any of the five keys are skipped without a result entry, and tipo_operacao
		/// "3" is left for deleteUsers. cnt counts every user passed to the list call, including
		/// ones it rejects. Returns 0 if open fails, Result.OK (0) if nothing was queued, and
		/// otherwise cnt, whether or not the batch send succeeded.
		/// </summary>
		private int insertUsers(JArray users, JArray results)
		{
			InnerRepPlusSDK innerRep = open();

			if (innerRep == null) {
				return 0;
			}

			innerRep.InicializarListaEmpregados();

			int cnt = 0;
			int ret;
			string msg;

			string[] parms = new string[] { "nome", "pis", "cracha", "verificar_biometria", "tipo_operacao" };

			foreach (JObject user in users)
			{
				if (!ContainsKeys(user, parms)) {
					continue;
				}

				string nome_completo = user.GetValue("nome").ToString();
				string nome = nome_completo;
				string pis = user.GetValue("pis").ToString();
				string cracha = user.GetValue("cracha").ToString();
				string verif = user.GetValue("verificar_biometria").ToString();
				string op = user.GetValue("tipo_operacao").ToString();

				bool usar_bio = true;

				if (verif == "0") {
					usar_bio = false;
				}

				if (op == "3") {
					continue;
				}

				if (nome.Length > 15) {
					nome = nome.Substring(0, 15); // as Innerx usa 15 caracteres como nome curto
				}

				// Each queued user gets a fixed password, and cracha fills three identifier
				// arguments.
				cnt++;
				// manda por lista
				ret = innerRep.IncluirEmpregadosLista(nome_completo, pis, cracha, cracha, cracha, nome, "1234", usar_bio);

				if (ret == Result.OK) {
					AddResult(user, results, Result.OK);
					msg = Result.GetMsg(Result.OK);
					verboseDEBUG(msg);

				} else {
					int res = GetResIncluirEmpregado(ret);
					AddResult(user, results, res);
					msg = Result.GetMsg(res);
					verboseDEBUG(msg);
				}
			}

			if (cnt <= 0) {
				return Result.OK;
			}

			// The list goes out once, after the loop; the per-entry device outcomes are only
			// logged and do not change results.
			ret = innerRep.EnviarListaIndividualEmpregados();

			if (ret == Result.OK) {
				int n = handleEnviarLista(innerRep, "inclusao", results);
				msg = n + "/" + cnt + " empregados incluidos.";
				verboseINFO(msg);

			} else {
				msg = "Erro ao tentar incluir empregados... (" + ret + ")";
				verboseERROR(msg);
			}

			return cnt;
		}


		/// <summary>
		/// Mirrors insertUsers for tipo_operacao "3": only the PIS is queued, a rejected list add
		/// records ERRO_DELETE, and the return rules are the same.
		/// </summary>
		private int deleteUsers(JArray users, JArray results)
		{
			InnerRepPlusSDK innerRep = open();

			if (innerRep == null) {
				return 0;
			}

			int cnt = 0;
			int ret;
			string msg = "";

			innerRep.InicializarListaPisEmpregadosExclusao();

			foreach (JObject user in users)
			{
				if (!ContainsKeys(user, new string[] { "pis", "tipo_operacao" })) {
					continue;
				}

				string pis = user.GetValue("pis").ToString();
				string op = user.GetValue("tipo_operacao").ToString();

				if (op != "3") {
					continue;
				}

				cnt++;
				ret = innerRep.IncluirPisEmpregadoListaExclusao(pis);

				if (ret == Result.OK) {
					AddResult(user, results, Result.OK);
					msg = Result.GetMsg(Result.OK);
					verboseDEBUG(msg);

                } else {
					AddResult(user, results, Result.ERRO_DELETE);
					msg = Result.GetMsg(Result.ERRO_DELETE);
					verboseDEBUG(msg);

				}
			}

			if (cnt <= 0) {
				return Result.OK;
			}

			ret = innerRep.EnviarListaExclusaoEmpregados();

			if (ret == Result.OK) {
				ret = handleEnviarLista(innerRep, "exclusao", results);
				verboseINFO(ret + "/" + cnt + " empregados excluidos.");

			} else {
				verboseERROR("Erro ao tentar excluir empregados... (" + ret + ")");
			}

			return cnt;
		}


		/// <summary>
		/// Returns -1 for a null offs, -2 if open fails and -3 if an NSR request fails. Otherwise
		/// nsr is incremented right after each request, so it normally ends one past the last
		/// record read. A missing record (result 3) or an empty line steps it back so that NSR is
		/// asked for again. Status 5, result 4 or any exception reset it to 0, and any other result
		/// keeps the incremented value.
		/// </summary>
		public override int GetEvents(JArray offs)
		{
			int ret, cnt_loop, cnt = 0;
			int nsr = currentNSR;
			string line;
			bool finish = false;

			if (offs == null) {
				return -1;
			}

			InnerRepPlusSDK innerRep = open();

			if (innerRep == null) {
				return -2;
			}


			while (!finish) {

				try
				{
					//=================================================================
					//              Inicializa coleta de um registro da Memoria Externa de registros
					//=================================================================
					ret = innerRep.SolicitarRegistroNsr(nsr);

					//=================================================================
					//              Verifica o retorno da coleta
					//=================================================================
					if (ret != Result.OK) {
						verboseERROR("Falha ao solicitar NSR: " + nsr);
						innerRep.FinalizarLeitura();
						return -3;
					}

					nsr++;

					//=================================================================
					//              Aguarda status do equipamento
					//=================================================================
					ret = innerRep.LerStatusColeta();

					// Polls up to 1000 times with 10 ms pauses, about 10 seconds, while the status
					// stays below 2.
					for (cnt_loop = 0; ret < 2 && cnt_loop < 1000; cnt_loop++) {
						Thread.Sleep(10);
						ret = innerRep.LerStatusColeta(); //Status da coleta
					}

					if (ret == 5) {
						verboseERROR("Falha coleta (conexao)");
						nsr = 0;
						break;

					} else if (ret == 4) {
						ret = innerRep.LerResultadoColeta();

						switch (ret) {
							case 3:
								verboseWARN("Registro inexistente.");
								nsr--;
								break;

							case 4:
								verboseERROR("Erro ao ler registro.");
								nsr = 0;
								break;
						}

						break;
					}

					line = innerRep.LerRegistroLinha();


					if (line == "" || line == null) {
						verboseERROR("Linha vazia");
						// The record was not read, so the next run asks for it again.
						nsr--;
						break;
					}


					//=================================================================
					//                             Ler numero de serie do REP
					//=================================================================
					if (cnt < 1) {
						innerRep.LerNumSerieRep();
					}

					decodeAFD(offs, line);
					cnt++;

					// ret still holds the poll status here, and 3 is treated as the last record.
					if (ret == 3) {
						finish = true;
					}

				} catch(System.Exception) {
					verboseERROR("Falha coleta... (thread)");
					nsr = 0;
					break;
				}
			}

			innerRep.FinalizarLeitura();

			if (cnt > 0) {
				verboseDEBUG("offs: " + offs.ToString());
			}

			return nsr;
		}


		/// <summary>
		/// "printer" is added as soon as the paper status is read. If the info request then reports
		/// ERRO or AGUARDANDO, info keeps only that key. Firmware, biometric model, status and
		/// serial follow only after any other reply.
		/// </summary>
		public override void GetInfo(JObject info)
		{
			int ret;
			InnerRepPlusSDK innerRep = open();

			if (innerRep == null) {
				return;
			}

			ret = innerRep.SolicitarStatusPapel();

			if (ret == ERRO) {
				return;
			}

			ret = innerRep.LerStatusPapel();
			info.Add("printer", status_printer[ret]);

			ret = innerRep.SolicitarInformacoesRep();

			if (ret == ERRO) {
				return;

			} else if (ret == AGUARDANDO) {
				verboseWARN("Aguarda Info...");
				return;
			}

			info.Add("firmware",          innerRep.LerVersaoFirmware());
			info.Add("modelo_biometrico", innerRep.LerModeloBiometrico());
			info.Add("status",            innerRep.LerStatusRep());
			info.Add("serial",            innerRep.LerNumSerieRep());
		}


		public override DateTime GetTime()
		{
			InnerRepPlusSDK innerRep = open();

			if (innerRep == null) {
				return DateTime.MinValue;
			}

			int ret = innerRep.SolicitarRelogio();

			// ERRO and AGUARDANDO both give DateTime.MinValue, and any other code is taken as
			// ready. The clock text is parsed the same way as in the older model and throws
			// FormatException if its shape differs.
			if (ret == ERRO) {
				return DateTime.MinValue;

			} else if (ret == AGUARDANDO) {
				verboseWARN("Aguarda Time...");
				return DateTime.MinValue;
			}

			string reloginho = innerRep.LerRelogio();

			return DateTime.ParseExact(reloginho, "dd/MM/yy HH:mm:ss", new CultureInfo("pt-BR"));
		}


		public override bool SetTime(int diff)
		{
			InnerRepPlusSDK innerRep = open();

			if (innerRep == null) {
				return false;
			}

			// diff is passed to the device as an increment, and only ERRO and AGUARDANDO count as
			// failure.
			int ret = innerRep.EnviarRelogioComIncremento(diff);

			if (ret == ERRO) {
				return false;

			} else if (ret == AGUARDANDO) {
				verboseWARN("Aguarda setTime...");
				return false;
			}

			return true;
		}


		/// <summary>
		/// Runs inclusion and then exclusion, each with its own SDK object, and returns the sum of
		/// users queued in the two lists.
		/// </summary>
		public override int SendUsers(JArray users, JArray results)
		{
			int _new, _del = 0;

			if (users == null) {
				return 0;
			}

			_new = insertUsers(users, results);
			_del = deleteUsers(users, results);

			return _new + _del;
		}

		public override JArray GetUsers()
		{
			return new JArray();
		}

		public override int SendBio(JArray users, JArray results)
		{
			InnerRepPlusSDK innerRep = open();

			if (innerRep == null) {
				return 0;
			}

			return 1;
		}

		/// <summary>
		/// Works in two passes. The first queues each user's PIS and requests the templates. The
		/// second scans all qtd returned entries for every user, so it costs users times qtd reads.
		/// A match adds a "templates" array holding the first template, plus the second when it is
		/// not null, each tagged with config "modelo_biometrico". Returns the number of entries the
		/// device sent back.
		/// </summary>
		public override int GetBio(JArray users)
		{
			InnerRepPlusSDK innerRep = open();

			if (innerRep == null) {
				return 0;
			}
			innerRep.InicializarListaBio();

			foreach (JObject user in users)
			{
				if (!user.ContainsKey("pis")) {
					continue;
				}

				string pis = user.GetValue("pis").ToString();

				innerRep.IncluirPisEmpregadoListaBio(pis);
			}

			innerRep.SolicitarTemplatesListaBio();

			int qtd = innerRep.LerQtdeListaBio();

			foreach (JObject user in users)
			{
				if (!user.ContainsKey("pis")) {
					continue;
				}

				string pis = user.GetValue("pis").ToString();

				for (int c = 0; c < qtd; c++) {
					innerRep.LerPosicaoListaBio(c);

					string p = innerRep.LerPis();

					if (pis != p) {
						continue;
					}

					string templ  = innerRep.LerTemplate();
					string templ2 = innerRep.LerTemplate2();

					JArray templates = new JArray();
					user.Add("templates", templates);

					JObject t = new JObject();
					templates.Add(t);
					t.Add("template", templ);
					t.Add("vendor", config.GetValue("modelo_biometrico"));

					if (templ2 != null) {
						t = new JObject();
						templates.Add(t);
						t.Add("template", templ2);
						t.Add("vendor", config.GetValue("modelo_biometrico"));
					}
				}
			}

			return qtd;
		}
	}
}
