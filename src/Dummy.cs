/*
 * Implements every NativeDevice driver operation without any device I/O: the time is the local
 * clock, user and biometric data are fixed values, and sends report success. GetDevice builds it
 * for the model names in its class_models row.
 */
using System;
using Newtonsoft.Json.Linq;
using static System.Environment;


namespace lantavex {
	public class Dummy : NativeDevice {
		public Dummy(JObject c) : base (c) {
			verboseDEBUG("Init Dummy");
		}

		public override void GetInfo(JObject jconfig) {
			jconfig.Add("teste", "1");
		}

		public override DateTime GetTime() {
			DateTime d = DateTime.Now;
			verboseINFO("GetTime: "+d);
			return d;
		}

		public override bool SetTime(int diff) {
			return true;
		}

		/// <summary>
		/// Each user with an identifier key gets an OK entry through AddResult. Users without one
		/// add nothing, and 0 is returned whatever the count.
		/// </summary>
		public override int SendUsers(JArray users, JArray results) {
			for(int i=0;i<users.Count;i++) {				
				AddResult((JObject)users[i], results, Result.OK);
			}
			return 0;
		}

		public override JArray GetUsers() {
			JArray jusers = new JArray();

			JObject u1 = new JObject();
			u1.Add("nome", "Fulana Exemplo de Teste");
			u1.Add("pis", "12312311151515");
			jusers.Add(u1);
			return jusers;
		}

		/// <summary>
		/// Appends one fixed success entry however many users arrive, including none.
		/// </summary>
		public override int SendBio(JArray users, JArray results) {
			JObject res = new JObject();
			res.Add("cod", "123");
			res.Add("codigo", "1234");
			res.Add("status", "incluido");
			res.Add("msg", "Biometria incluido com sucesso");
			res.Add("cod_error", Result.OK);
            results.Add(res);
			return 0;
		}

		/// <summary>
		/// Adds a templates object to each user in place, and IfaceGetBio then serializes these
		/// same users as its reply.
		/// </summary>
		public override int GetBio(JArray users) {
			foreach(JObject user in users) {
				JObject u = new JObject();
				u.Add("template", "98260164");
				user.Add("templates", u);
			}
			return 0;
		}

		/// <summary>
		/// Returning 0 leaves currentNSR as collect set it, so the next run starts from the same
		/// point.
		/// </summary>
		public override int GetEvents(JArray offs) {			
			return 0;
		}
	}
}
