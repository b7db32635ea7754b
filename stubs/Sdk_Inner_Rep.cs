// Stand-in for the Topdata SDK (vendor DLL Sdk_Inner_Rep, served by no registry) and for the REP
// behind it (a device), with only the members TopdataREP.cs and TopdataOld.cs call. The REP's
// memory is the JSON file rep-<ip>-<porta>.json in the working folder, read when used and written
// back after a change, so separate runs see one device. A missing field reads as 0, empty or none.
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Sdk_Inner_Rep
{
	/// <summary>
	/// The simulated REP shared by both SDK classes: its memory file, the employee, exclusion and
	/// template lists of one connection, and the record or result they last selected.
	/// </summary>
	public class Rep
	{
		protected string ip = "";
		protected int porta = 0;
		int nsr = 0;
		protected List<JObject> lista = new List<JObject>();
		List<string> exclusao = new List<string>();
		List<string> listaBio = new List<string>();
		List<JObject> resultados = new List<JObject>();
		JObject selecionado = new JObject();

		string Arquivo()
		{
			return "rep-" + ip + "-" + porta + ".json";
		}

		JObject Memoria()
		{
			return File.Exists(Arquivo()) ? JObject.Parse(File.ReadAllText(Arquivo())) : new JObject();
		}

		void Gravar(JObject memoria)
		{
			File.WriteAllText(Arquivo(), memoria.ToString());
		}

		static JArray Lista(JObject memoria, string campo)
		{
			if (!(memoria[campo] is JArray)) {
				memoria[campo] = new JArray();
			}
			return (JArray)memoria[campo];
		}

		protected string Texto(string campo)
		{
			return (string)Memoria()[campo] ?? "";
		}

		protected int Papel()
		{
			return (int?)Memoria()["papel"] ?? 0;
		}

		protected int Solicitar(int nsr)
		{
			this.nsr = nsr;
			return 0;
		}

		int Posicao(JArray afd)
		{
			for (int i = 0; i < afd.Count; i++) {
				string linha = (string)afd[i];
				if (linha.Length >= 9 && Int32.TryParse(linha.Substring(0, 9), out int n) && n == nsr) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>2 when a later record exists, 3 for the last one, 4 when no record has the NSR.</summary>
		protected int StatusLeitura()
		{
			JArray afd = Lista(Memoria(), "afd");
			int i = Posicao(afd);
			return i < 0 ? 4 : (i < afd.Count - 1 ? 2 : 3);
		}

		protected string Linha()
		{
			JArray afd = Lista(Memoria(), "afd");
			int i = Posicao(afd);
			return i < 0 ? "" : (string)afd[i];
		}

		protected string Relogio()
		{
			long relogio = (long?)Memoria()["relogio"] ?? 0;
			return DateTime.Now.AddSeconds(relogio).ToString("dd/MM/yy HH:mm:ss", CultureInfo.InvariantCulture);
		}

		protected int AjustarRelogio(long diff, bool zerar)
		{
			JObject memoria = Memoria();
			memoria["relogio"] = zerar ? 0 : ((long?)memoria["relogio"] ?? 0) + diff;
			Gravar(memoria);
			return 0;
		}

		static bool PisValido(string pis)
		{
			return Regex.IsMatch(pis ?? "", "^[0-9]{11,12}$");
		}

		protected int Incluir(string nome, string pis, string cracha)
		{
			if (String.IsNullOrEmpty(nome)) {
				return 1;
			} else if (!PisValido(pis)) {
				return 2;
			} else if (!Regex.IsMatch(cracha ?? "", "^[0-9]+$")) {
				return 3;
			} else if (lista.Any(e => (string)e["pis"] == pis)) {
				return 8;
			} else if (lista.Any(e => (string)e["cracha"] == cracha)) {
				return 9;
			}
			lista.Add(new JObject { ["pis"] = pis, ["nome"] = nome, ["cracha"] = cracha });
			return 0;
		}

		/// <summary>Stores the queued employees: status 0 for a new PIS, 1 for a change.</summary>
		protected int EnviarEmpregados(IEnumerable<JObject> fila)
		{
			JObject memoria = Memoria();
			JArray empregados = Lista(memoria, "empregados");
			resultados = new List<JObject>();
			foreach (JObject e in fila) {
				JObject atual = empregados.OfType<JObject>().FirstOrDefault(s => (string)s["pis"] == (string)e["pis"]);
				if (atual == null) {
					atual = new JObject { ["templates"] = new JArray() };
					empregados.Add(atual);
				}
				resultados.Add(new JObject { ["pis"] = e["pis"], ["status"] = atual.ContainsKey("pis") ? 1 : 0 });
				atual["pis"] = e["pis"];
				atual["nome"] = e["nome"];
				atual["cracha"] = e["cracha"];
			}
			Gravar(memoria);
			return 0;
		}

		public int InicializarListaEmpregados()
		{
			lista.Clear();
			return 0;
		}

		public int InicializarListaPisEmpregadosExclusao()
		{
			exclusao.Clear();
			return 0;
		}

		public int IncluirPisEmpregadoListaExclusao(string pis)
		{
			if (!PisValido(pis)) {
				return 2;
			}
			exclusao.Add(pis);
			return 0;
		}

		/// <summary>Removes the listed PIS numbers: status 0, or 4 when the PIS is not stored.</summary>
		public int EnviarListaExclusaoEmpregados()
		{
			JObject memoria = Memoria();
			JArray empregados = Lista(memoria, "empregados");
			resultados = new List<JObject>();
			foreach (string pis in exclusao) {
				JToken atual = empregados.FirstOrDefault(s => (string)s["pis"] == pis);
				resultados.Add(new JObject { ["pis"] = pis, ["status"] = atual == null ? 4 : 0 });
				atual?.Remove();
			}
			Gravar(memoria);
			return 0;
		}

		public int LerQuantidade()
		{
			return resultados.Count;
		}

		public int LerResultado(int i)
		{
			selecionado = resultados[i];
			return 0;
		}

		public string LerPis()
		{
			return (string)selecionado["pis"];
		}

		public int LerStatus()
		{
			return (int?)selecionado["status"] ?? 0;
		}

		public int InicializarListaBio()
		{
			listaBio.Clear();
			return 0;
		}

		public int IncluirPisEmpregadoListaBio(string pis)
		{
			listaBio.Add(pis);
			return 0;
		}

		/// <summary>Keeps the listed employees that are stored with templates.</summary>
		public int SolicitarTemplatesListaBio()
		{
			resultados = Lista(Memoria(), "empregados").OfType<JObject>()
				.Where(e => listaBio.Contains((string)e["pis"]) && (e["templates"] as JArray)?.Count > 0).ToList();
			return 0;
		}

		public int LerQtdeListaBio()
		{
			return resultados.Count;
		}

		public int LerPosicaoListaBio(int i)
		{
			return LerResultado(i);
		}

		public string LerTemplate()
		{
			return (string)selecionado["templates"][0];
		}

		public string LerTemplate2()
		{
			JArray templates = (JArray)selecionado["templates"];
			return templates.Count > 1 ? (string)templates[1] : null;
		}
	}

	/// <summary>SDK of the InnerREPPlus.</summary>
	public class InnerRepPlusSDK : Rep
	{
		public int DefinirModeloRede(int modelo)
		{
			return 0;
		}

		/// <summary>6 for a bad CPF, 1 for an ip that is not IPv4, 2 for an empty chave, else 0.</summary>
		public int DefinirParametrosComunicacao(string cpf, string ip, string chave, int ping)
		{
			this.ip = ip;
			if (!CpfValido(cpf)) {
				return 6;
			} else if (!Regex.IsMatch(ip ?? "", @"^((25[0-5]|2[0-4][0-9]|1?[0-9]?[0-9])\.){3}(25[0-5]|2[0-4][0-9]|1?[0-9]?[0-9])$")) {
				return 1;
			} else if (String.IsNullOrEmpty(chave)) {
				return 2;
			}
			return 0;
		}

		static bool CpfValido(string cpf)
		{
			if (!Regex.IsMatch(cpf ?? "", "^[0-9]{11}$")) {
				return false;
			}
			for (int d = 9; d < 11; d++) {
				int soma = 0;
				for (int i = 0; i < d; i++) {
					soma += (cpf[i] - '0') * (d + 1 - i);
				}
				if ((soma * 10) % 11 % 10 != cpf[d] - '0') {
					return false;
				}
			}
			return true;
		}

		public int DefinirPortaComunicacao(int porta)
		{
			this.porta = porta;
			return 0;
		}

		public int SolicitarRegistroNsr(int nsr)
		{
			return Solicitar(nsr);
		}

		public int LerStatusColeta()
		{
			return StatusLeitura();
		}

		public int LerResultadoColeta()
		{
			return 3;
		}

		public string LerRegistroLinha()
		{
			return Linha();
		}

		public int FinalizarLeitura()
		{
			return 0;
		}

		public int SolicitarStatusPapel()
		{
			return 0;
		}

		public int LerStatusPapel()
		{
			return Papel();
		}

		public int SolicitarInformacoesRep()
		{
			return 0;
		}

		public string LerVersaoFirmware()
		{
			return Texto("firmware");
		}

		public string LerModeloBiometrico()
		{
			return Texto("modelo_biometrico");
		}

		public string LerStatusRep()
		{
			return Texto("status");
		}

		public string LerNumSerieRep()
		{
			return Texto("serial");
		}

		public int SolicitarRelogio()
		{
			return 0;
		}

		public string LerRelogio()
		{
			return Relogio();
		}

		public int EnviarRelogioComIncremento(int diff)
		{
			return AjustarRelogio(diff, false);
		}

		public int IncluirEmpregadosLista(string nome, string pis, string cracha, string matricula, string codigo,
			string nomeCurto, string senha, bool usarBiometria)
		{
			return Incluir(nome, pis, cracha);
		}

		public int EnviarListaIndividualEmpregados()
		{
			return EnviarEmpregados(lista);
		}
	}

	/// <summary>SDK of the older InnerREP; an employee is stored as soon as it enters the list.</summary>
	public class InnerRepSdk : Rep
	{
		public int DefineModeloRede(int modelo)
		{
			return 0;
		}

		public int DefineParametrosComunicacao(string ip, string chave)
		{
			this.ip = ip;
			return 0;
		}

		public int DefinePortaComunicacao(int porta)
		{
			this.porta = porta;
			return 0;
		}

		public int SolicitaRegistroDoNsr(int nsr)
		{
			return Solicitar(nsr);
		}

		public int RecebeStatusLeitura()
		{
			return StatusLeitura();
		}

		public int RecebeResultadoLeitura()
		{
			return 4;
		}

		public string LeLinhaDoRegistro()
		{
			return Linha();
		}

		public int FinalizaLeitura()
		{
			return 0;
		}

		public int SolicitaStatusPapel()
		{
			return 0;
		}

		public int LeStatusImpressora1()
		{
			return Papel() == 0 ? 0 : 1;
		}

		public int LeStatusImpressora2()
		{
			return Papel() == 0 ? 0 : 1;
		}

		public int SolicitaRelogio()
		{
			return 0;
		}

		public string LeRelogio()
		{
			return Relogio();
		}

		public int EnviaRelogio()
		{
			return AjustarRelogio(0, true);
		}

		public int IncluiEmpregadoLista(string nome, string pis, string cracha, string nomeCurto,
			bool teclado, string senha, bool usarBiometria)
		{
			int ret = Incluir(nome, pis, cracha);
			return ret == 0 ? EnviarEmpregados(new JObject[] { lista.Last() }) : ret;
		}
	}
}
