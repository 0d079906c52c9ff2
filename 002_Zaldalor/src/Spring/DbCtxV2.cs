/*
 * Builds a Spring application context from an XML config file and registers it as the global
 * context, clearing any earlier registration. SQLite and MySql first register the object built by
 * StandAloneNss into a static parent context, under the comm's object name, so the XML objects can
 * use it. The indexer fetches objects from the current context, and it asserts that one of the
 * setup methods has already run.
 */
namespace Zaldalor.Spring
{
	using global::Spring.Context.Support;
	using global::Spring.Context;
	using global::Spring.Data.NHibernate;

	using Zaldalor.SQL;
	using Zaldalor.Utils;
	using global::Spring.Objects.Factory.Config;

	public class DbCtxV2
	{
		AbstractApplicationContext ctx;

		#region object
		public object this[string name]
		{
			get { return GetObject<object> (name); }
		}

		private T GetObject<T>(string name)
		{
			Assert.NotNull (ctx, "Not Init, Ctx Null");
			return (T) ctx[name];
		}
		#endregion object


		public void Nothing(string cfg)
		{
			SpringUtils.AddDbProviderResource ();
			ctx = new XmlApplicationContext (cfg);
			ContextRegistry.Clear ();
			ContextRegistry.RegisterContext (ctx);
		}

		public void SQLite (string cfg, SQLiteComm comm)
		{
			Assert.IsTrue (System.IO.File.Exists (comm.Path), "SQLite db file not exist,{0}", comm.Path);
			SpringUtils.AddDbProviderResource ();
			ctx = new StaticApplicationContext ();
			StandAloneNss nss = new StandAloneNss ();
			nss.InitSQLite (comm);
			RegSingleton (comm.ObjName, nss.Nss);
			// The XML context takes the static one as its parent. ctx is reassigned only after the
			// singleton has been registered on the static context.
			ctx = new XmlApplicationContext (ctx, cfg);
			ContextRegistry.Clear ();
			ContextRegistry.RegisterContext (ctx);
		}

		public void MySql(string cfg, MySqlComm comm)
		{
			SpringUtils.AddDbProviderResource ();
			ctx = new StaticApplicationContext ();
			StandAloneNss nss = new StandAloneNss ();
			nss.InitMySql (comm);
			RegSingleton (comm.ObjName, nss.Nss);
			ctx = new XmlApplicationContext (ctx, cfg);
			ContextRegistry.Clear ();
			ContextRegistry.RegisterContext (ctx);
		}

		void RegSingleton(string name, object o)
		{
			ISingletonObjectRegistry reg = ctx.ObjectFactory;
			reg.RegisterSingleton (name, o);
		}
	}
}
