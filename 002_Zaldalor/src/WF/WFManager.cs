/*
 * Caches every *.WF XML file found under WFRootFolder, keyed by its upper-cased file name, and
 * builds WFProcess objects that share the cached document and the Spring context injected through
 * IApplicationContextAware.
 */
using System;
using System.Collections.Generic;
using Zaldalor.Collections;
using Zaldalor.FileSystem;
using Zaldalor.Utils;
using System.IO;
using Zaldalor.Concurrent;
using System.Xml;
using Zaldalor.QO;
using Zaldalor.Logging;
using Spring.Context;
using Spring.Context.Support;
using Zaldalor.WF.Core;

namespace Zaldalor.WF
{
	public class WFManager : IApplicationContextAware
	{
		private IApplicationContext appctx;
		private Dictionary<string, XmlDocument> wfDocs = new Dictionary<string, XmlDocument>();


		public IApplicationContext ApplicationContext { set { appctx = value; } }
		public string WFRootFolder { get; set; }

		public void Init()
		{
			string[] wfFiles = FileUtils.GetFiles(WFRootFolder, "*.WF", true);
			foreach (string wpath in wfFiles)
			{
				FileInfo fi = new FileInfo(wpath);
				XmlDocument doc = new XmlDocument();
				doc.Load(wpath);

				// The key keeps the extension, so NewProcess must be given order.wf rather than
				// order to find ORDER.WF; a second file with the same name throws.
				string wName = fi.Name.ToUpper();
				Assert.IsFalse(wfDocs.ContainsKey(wName), "Duplicate WFName:{0}", wName);

				wfDocs.Add(wName, doc);
			}
		}

		public void Refresh()
		{
			// Files are reloaded into the emptied cache, so if a load fails part way, the cache
			// keeps only the files read before the failure.
			wfDocs.Clear();
			Init();
		}

		public WFProcess NewProcess(string name)
		{
			string wfname = name.ToUpper();
			Assert.IsTrue(wfDocs.ContainsKey(wfname), "Not exist WFName:{0}", wfname);

			WFProcess wfp = new WFProcess();
			wfp.Name = wfname;
			wfp.Manager = this;

			XmlDocument doc = wfDocs[wfname];
			wfp.Document = doc;
			wfp.ApplicationContext = appctx;
			return wfp;
		}
	}
}
