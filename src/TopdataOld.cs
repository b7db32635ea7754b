/*
 * Drives an older time-clock model through the Sdk_Inner_Rep InnerRepSdk object. The constructor
 * reads ip, porta and an optional auth value, and each operation calls open to build a freshly
 * configured SDK object instead of keeping one. GetEvents walks the record memory one NSR at a
 * time from currentNSR, appends each record to the caller's array and returns the NSR to resume
 * from. User upload passes each JSON user through Utils.jsonIter into sendUsersIter, which
 * receives a single SDK object through its parameter array.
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
	//                           class TOPDATA REP PLUS OLD
	//=================================================================================

	public class TopdataOld : NativeDevice
	{
		string auth = "**AUTENTICACAO**";

		public TopdataOld(JObject c) : base(c)
		{
			ip   = c.GetValue("ip").ToString();
			port = c.GetValue("porta").ToString();

			if (c.ContainsKey("auth")) {
				auth = c.GetValue("auth").ToString();
			}

			verboseDEBUG("init: " + ip + ":" + port);
		}

		/// <summary>
		/// Configures the network model, then the address and key, then the port. The setup calls'
		/// return codes are not checked, and the object is returned whatever they report.
		/// </summary>
		public Sdk_Inner_Rep.InnerRepSdk open()
		{
			Sdk_Inner_Rep.InnerRepSdk rep = new Sdk_Inner_Rep.InnerRepSdk();
			// 54999 is the default DefinePortaComunicacao receives when porta is not a number.
			int port_ = 54999;

			if (!Int32.TryParse(port, out int porta)) {
				verboseERROR("Falha ao tentar definir porta: " + port + " (default: " + port_ + ")");
			} else {
				port_ = porta;
			}

			rep.DefineModeloRede(1);
			rep.DefineParametrosComunicacao(ip, auth);
			rep.DefinePortaComunicacao(port_);

			return rep;
		}


		/// <summary>
		/// Returns -1 when a request for an NSR fails. Records read before that are already in
		/// offs. Otherwise it returns nsr as it stands when the loop ends: one past the last record
		/// after a normal read, the last record's own number on status 3, and the NSR just
		/// requested on timeout, status 4 or an empty line.
		/// </summary>
		public override int GetEvents(JArray offs)
		{
			Sdk_Inner_Rep.InnerRepSdk innerRep = open();
			int retorno;

			int statusColeta;
			int controle = 200;

			string linha;
			bool finaliza = false;

			int nsr = currentNSR;
			int marcacoes = 0, c;
			int original = nsr;

			//=================================================================
			//              Acesso a memoria externa de registros
			//=================================================================
			while (!finaliza) {
				retorno = innerRep.SolicitaRegistroDoNsr(nsr);

				//=================================================================
				//              Verifica se o retorno foi ok para coleta
				//=================================================================
				if (retorno != 0) {
					verboseWARN(retorno + " Erro ao tentar recuperar nsr.");
					innerRep.FinalizaLeitura();
					return -1;
				}

				//=================================================================
				//              Aguarda o termino da copia do REP
				//=================================================================
				statusColeta = innerRep.RecebeStatusLeitura();

				// Polls up to 200 times with 40 ms pauses, about 8 seconds, while the status stays
				// below 2.
				for (c = 0; statusColeta < 2 && c < controle; c++) {
					Thread.Sleep(40);
					statusColeta = innerRep.RecebeStatusLeitura();
				}

				if (statusColeta < 2) {
					verboseWARN("Coleta timeout.");
					break;
				}

				//=================================================================
				//              Verifica se ocorreu erro no comando SolicitaRegistroDoNSR
				//=================================================================
				if (statusColeta == 4) {
					// Status 4 always leaves the loop; this result only decides between logging
					// and setting finaliza when it equals 4.
					retorno = innerRep.RecebeResultadoLeitura();

					if (retorno == 4) {
						if (nsr == original) {
							verboseWARN("ERRO");
						} else {
							finaliza = true;
						}
					}

					break;

				}

				//=================================================================
				//              Le linha do registro na impressora
				//=================================================================
				linha = innerRep.LeLinhaDoRegistro();

				if (linha != "" && linha != null) {
					JObject obj = new JObject();
					obj.Add("afd", linha);
					// The first nine characters are the zero-padded NSR, so "000000273" is stored
					// as "273" and also becomes nsr. Only records whose tenth character is '3'
					// carry a 12-character PIS at offset 22.
					obj.Add("nsr", Int32.Parse(linha.Substring(0, 9)).ToString());

					nsr = Int32.Parse(linha.Substring(0, 9));

					if (linha[9] == '3') {
						obj.Add("pis", linha.Substring(22, 12));
						marcacoes++;
					}

					offs.Add(obj);
				} else {
					// The record was not read, so the next run asks for it again.
					break;
				}

				// Status 3 is treated as the end of collection, and nsr stays at the record just
				// read.
				if (statusColeta == 3) {
					finaliza = true;
					break;
				}

				nsr++;
			}

			innerRep.FinalizaLeitura();

			return nsr;
		}


		public override void GetInfo(JObject info)
		{
			Sdk_Inner_Rep.InnerRepSdk innerRep = open();

			if (innerRep.SolicitaStatusPapel() != 0) {
				return;
			}

			if (innerRep.LeStatusImpressora1() == 0) {
				info.Add("status", "Impressora 1 sem papel");

			} else if (innerRep.LeStatusImpressora2() == 0) {
				info.Add("status", "Impressora 2 sem papel");

			} else {
				info.Add("status", "Impressora 1 e 2 Ok");
			}
		}

		public override DateTime GetTime()
		{
			Sdk_Inner_Rep.InnerRepSdk innerRep = open();

			int res = innerRep.SolicitaRelogio();

			if (res != 0) {
				return DateTime.MinValue;
			}

			string reloginho = innerRep.LeRelogio();

			return DateTime.ParseExact(reloginho, "dd/MM/yy HH:mm:ss", new CultureInfo("pt-BR"));
		}


		public override bool SetTime(int diff)
		{
			Sdk_Inner_Rep.InnerRepSdk innerRep = open();

			int scc = innerRep.EnviaRelogio();

			if (scc == 0) {
				return true;
			}

			return false;
		}


		/// <summary>
		/// Per-user callback for Utils.jsonIter. pars must hold this device, the results array and
		/// an InnerRepSdk, in that order. Every path returns Result.OK, each outcome is written to
		/// results through AddResult, and count grows only for users the SDK accepted.
		/// </summary>
		public static int sendUsersIter(JObject juser, object[] pars, ref int count)
		{
			TopdataOld self = (TopdataOld)pars[0];
			JArray results = (JArray)pars[1];
			InnerRepSdk innerRep = (InnerRepSdk)pars[2];

			string[] obrigatorios = new string[] { "nome", "pis", "cracha" };
			foreach (string s in obrigatorios)
			{
				if (!juser.ContainsKey(s)) {
					self.AddResult(juser, results, Result.FALTA_PARAMETRO);
					return Result.OK;
				}
			}

			bool biom = false;
			string pass = "1234";
			string nome_completo = null;
			string nome = null;
			string pis  = null;
			string cracha = null;
			int ret = 0;

			if (juser.ContainsKey("verificar_biometria")) {
				if (juser.GetValue("verificar_biometria").ToString() == "1") {
					biom = true;
				}
			}

			if (juser.ContainsKey("senha")) {
				pass = juser.GetValue("senha").ToString();
			}

			// The full name is sent as is, along with a short name cut to 15 characters; a
			// 20-character name sends its first 15 characters as the short form.
			nome_completo = juser.GetValue("nome").ToString();

			if (nome_completo.Length > 15) {
				nome = nome_completo.Substring(0,15);
			} else {
				nome = nome_completo;
			}

			pis = juser.GetValue("pis").ToString();
			cracha = juser.GetValue("cracha").ToString();

			ret = innerRep.IncluiEmpregadoLista(nome_completo, pis, cracha, nome,
												false, pass, biom);

			if (ret == Result.OK) {
				self.AddResult(juser, results, Result.OK);
				count++;
				return Result.OK;
			}

			// Non-zero SDK codes are translated with the TopdataREP table; for example, 8 becomes
			// PIS_REPETIDO and unlisted codes become ERRO_INSERT.
			int res = TopdataREP.GetResIncluirEmpregado(ret);
			self.AddResult(juser, results, res);

			return Result.OK;
		}

        /// <summary>
        /// A single object from open serves every user through the parameter array. The return
        /// value counts successful inclusions only.
        /// </summary>
        public override int SendUsers(JArray users, JArray results)
        {
            int count = 0;
            Utils.jsonIter(users, sendUsersIter, new object[] { this, results, open() }, ref count);
            return count;
        }

		public override JArray GetUsers()
		{
			return new JArray();
		}

		public override int SendBio(JArray users, JArray results)
		{
			return 1;
		}

		public override int GetBio(JArray users)
		{
			return 0;
		}
	}
}
