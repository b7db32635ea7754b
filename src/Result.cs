/*
 * Defines the integer result codes shared by the device classes and turns each code into a short
 * Portuguese message. Codes are grouped by hundreds: 0 is success, the 100s are parameter
 * problems, the 200s limits and the 300s not-found cases, and 400 onward are single failure kinds
 * such as communication, insert, delete, JSON and collection errors. Within a group, the round
 * value is the generic case and the values after it name one field, so 110 is a bad length in
 * general and 112 a bad CRACHA length. GetMsg is a plain lookup with a fallback text for anything
 * unknown.
 */
using System.IO.Ports;
using Newtonsoft.Json.Linq;

namespace lantavex
{
	public class Result
	{
		/// <summary>
		/// Both device classes compare raw SDK return values with this constant, so an SDK zero
		/// counts as success; changing its value would change those checks too.
		/// </summary>
		public const int OK   = 0;

		public const int PARAMETRO_INVALIDO    = 100;
		public const int NOME_INVALIDO         = 101;
		public const int CRACHA_INVALIDO       = 102;
		public const int PIS_INVALIDO          = 103;

		public const int TAMANHO_PARAMETRO_INVALIDO = 110;
		public const int TAMANHO_NOME_INVALIDO      = 111;
		public const int TAMANHO_CRACHA_INVALIDO    = 112;
		public const int TAMANHO_PIS_INVALIDO       = 113;

		/// <summary>
		/// TopdataREP.GetResIncluirEmpregado reports 121 and 122 for its duplicate-entry SDK codes.
		/// </summary>
		public const int PARAMETRO_REPETIDO   = 120;
		public const int PIS_REPETIDO         = 121;
		public const int CRACHA_REPETIDO      = 122;

		public const int FALTA_PARAMETRO            = 130;
		public const int FALTA_PARAMETRO_NOME       = 131;
		public const int FALTA_PARAMETRO_CRACHA     = 132;
		public const int FALTA_PARAMETRO_PIS        = 133;
		public const int FALTA_PARAMETRO_BIO        = 134;
		public const int ERRO_LOGIN_SENHA           = 135;
		public const int COMANDO_INVALIDO           = 140;

		public const int LIMITE_ATINGIDO            = 200;
		public const int LIMITE_USUARIOS_ATINGIDO   = 201;
		public const int LIMITE_BIO_ATINGIDO        = 202;

		public const int NAO_ENCONTRADO      = 300;
		public const int USUARIO_NAO_ENCONTRADO    = 301;
		public const int BIO_NAO_ENCONTRADA         = 302;

		public const int BIO_INCOMPATIVEL    = 400;

		public const int ERRO_COMUNICACAO = 500;

		/// <summary>
		/// 600 is what TopdataREP.GetResIncluirEmpregado returns for any SDK code it does not list;
		/// 601 to 603 come from that same mapping.
		/// </summary>
		public const int ERRO_INSERT  = 600;
		public const int ERRO_INSERT_CRACHA  = 601;
		public const int ERRO_INSERT_NOME    = 602;
		public const int ERRO_INSERT_PIS     = 603;
		public const int ERRO_INSERT_BIO     = 604;
		public const int ERRO_INSERT_USER     = 605;

		public const int ERRO_DELETE  = 700;
		public const int JSON_INVALIDO  = 800;

		public const int RELOGIO_NAO_SUSPENSO  = 900;
		public const int ERRO_COLETA           = 1000;
		public const int ERRO_COLETA_EVENTOS   = 1100;
		public const int ERRO_GET_USERS        = 1200;
		public const int ERRO_GET_BIO          = 1300;
		public const int EM_PROCESSAMENTO      = 1400;
		public const int ERRO_INTERNO     	   = 1500;
		public const int ERRO_JAVA_INIT        = 1600;

		/// <summary>
		/// Static array of six key names shared by every reader; assigning into an element changes
		/// it for all of them.
		/// </summary>
		public static string[] IDs = new string[] { "id", "pis", "cracha", "matricula", "codigo", "code" };


		/// <summary>
		/// Looks the code up in three switches in turn. No value appears in more than one of them,
		/// so their order never changes the answer. Every constant above has its own text, and any
		/// other value, such as a negative SDK return or 999, falls through all three and yields
		/// the generic "Erro".
		/// </summary>
		public static string GetMsg(int res)
		{
			switch(res) {
				case FALTA_PARAMETRO:
					return "Falta parametro";
				case FALTA_PARAMETRO_NOME:
					return "Falta parametro 'Nome'";
				case FALTA_PARAMETRO_CRACHA:
					return "Falta parametro 'Cracha'";
				case FALTA_PARAMETRO_PIS:
					return "Falta parametro 'PIS'";
				case FALTA_PARAMETRO_BIO:
					return "Falta parametro da biometria (dedo1, dedo2, vendor ou template)";
				case ERRO_LOGIN_SENHA:
					return "login / senha invalidos";
				case COMANDO_INVALIDO:
					return "Comando invalido";
				case ERRO_INSERT:
					return "Falha ao tentar inserir";
				case ERRO_INSERT_CRACHA:
					return "Falha ao tentar cadastrar cracha";
				case ERRO_INSERT_NOME:
					return "Falha ao tentar cadastrar nome";
				case ERRO_INSERT_PIS:
					return "Falha ao tentar cadastrar pis";
				case ERRO_INSERT_BIO:
					return "Falha ao tentar inserir biometria";
				case ERRO_INSERT_USER:
					return "Falha ao tentar inserir usuario";
			}

			switch (res) {
				case PARAMETRO_INVALIDO:
					return "Parametros invalidos";
				case NOME_INVALIDO:
					return "Nome invalido";
				case CRACHA_INVALIDO:
					return "Cracha invalido";
				case PIS_INVALIDO:
					return "PIS invalido";
				case TAMANHO_PARAMETRO_INVALIDO:
					return "Tamanho de parametro invalido";
				case TAMANHO_NOME_INVALIDO:
					return "Tamanho de nome invalido";
				case TAMANHO_CRACHA_INVALIDO:
					return "Tamanho de cracha invalido";
				case TAMANHO_PIS_INVALIDO:
					return "Tamanho de PIS invalido";
				case PARAMETRO_REPETIDO:
					return "Parametro repetido na lista";
				case PIS_REPETIDO:
					return "PIS repetido na lista";
				case CRACHA_REPETIDO:
					return "Cracha repetido na lista";
				case LIMITE_ATINGIDO:
					return "Limite de cadastros atingido";
				case LIMITE_USUARIOS_ATINGIDO:
					return "Limite de cadastro de usuarios atingido";
				case LIMITE_BIO_ATINGIDO:
					return "Limite de cadastro de biometrias atingido";
				case NAO_ENCONTRADO:
					return "Cadastro nao encontrado";
				case USUARIO_NAO_ENCONTRADO:
					return "Usuario nao encontrado";
				case BIO_NAO_ENCONTRADA:
					return "Biometria nao encontrada";
			}

			switch (res) {
				case OK:
					return "Ok";
				case BIO_INCOMPATIVEL:
					return "Biometria incompativel";
				case ERRO_COMUNICACAO:
					return "Erro comunicacao";
				case ERRO_DELETE:
					return "Falha ao tentar excluir";
				case JSON_INVALIDO:
					return "Json invalido";
				case RELOGIO_NAO_SUSPENSO:
					return "O equipamento precisa estar suspenso para executar esse comando";
				case ERRO_COLETA:
					return "Erro ao tentar coletar";
				case ERRO_COLETA_EVENTOS:
					return "Erro ao tentar coletar eventos";
				case ERRO_GET_USERS:
					return "Erro ao tentar coletar usuarios";
				case ERRO_GET_BIO:
					return "Erro ao tentar coletar biometrias";
				case EM_PROCESSAMENTO:
					return "Dados em processamento";
				case ERRO_INTERNO:
					return "Erro interno";
				case ERRO_JAVA_INIT:
					return "Falha ao tentar iniciar JAVA";
			}

			return "Erro";
		}
    }
}
