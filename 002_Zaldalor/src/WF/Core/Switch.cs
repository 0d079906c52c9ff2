/*
 * A switch activity that visits its case children in order and stops once one reports starting
 * back to it; an Otherwise child runs only when no case did.
 */
using System;
using System.Xml;
using Zaldalor.WF.Action;

namespace Zaldalor.WF.Core
{
	public class Switch : Activity
	{
		private bool bl_complete_by_some_case = false;

		internal override void ReadXmlNode()
		{
			Name = XmlNode.Attributes[TAG_NAME].Value;
		}
		
		public override  void Accept( IVisitor visitor )
		{
			Parent.OnStart( this );

			visitor.MakeChildActivitiesFromXmlNode( this );

			Otherwise nodeOtherwise = null;
			foreach ( Activity child in Children )
			{
				// Parent is set before Accept so that a child's OnStart callback reaches this
				// Switch and sets the flag.
				child.Parent = this;

				if ( child is Otherwise )
				{
					// If there are several Otherwise children, the last one is kept.
					nodeOtherwise = child as Otherwise;
				}
				else
				{
					if ( bl_complete_by_some_case )
						break;
					child.Accept( visitor );
				}
			}

			if ( !bl_complete_by_some_case && (nodeOtherwise != null) )
				nodeOtherwise.Accept( visitor );
			
			Parent.OnEnd( this );
		}
		
		public override void OnStart( Activity activity )
		{
			base.OnStart( activity );
			bl_complete_by_some_case = true;
		}
		
		public override string ToString()
		{
			return string.Format( "{0,-10} {1} children:{2}", "switch", base.ToString(), Children.Count );
		}
	}
}
