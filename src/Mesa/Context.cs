/*
 * Holds named objects shared between configurators; an unset name reads as null.
 */
using System.Collections;

namespace Cytera.Mesa.Context
{
	public class Context
	{
		private Hashtable _Values = new Hashtable();

		public object this[string name]
		{
			get { return _Values[name]; }
			set { _Values[name] = value; }
		}
	}
}
