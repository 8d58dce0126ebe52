using System;
using PrireNor.WFES;
using PrireNor.UI.Util;

namespace PrireNor.ComponentLibrary {
	/// <summary>
	/// Context Sensitive Rules Class
	/// </summary>
	/// <remarks>
	/// Contain all the methods availables
	/// </remarks>
[Serializable]
	public class DefaultPrirenorFamily :CRuleContextJS
	{
		private static Object EntityArray;		
		#region Public Methods
		/// <summary>
		/// The body is empty, so calling this has no effect on the work item or the button.
		/// </summary>
		public static new void testMethod(ICAPIWorkItem Me,CButtonInfo BAButtonInfo) 
		{
		}		
		//Necesario para que los formularios puedan ser expresados. No borrar
		public static string Fntn() 
		{
			// The returned text must stay in step with testMethod above: same name and parameter
			// list, with the parameters written in name:type form and the body given as a
			// placeholder comment.
			return "public static function testMethod(Me:ICAPIWorkItem,BAButtonInfo:CButtonInfo /*PARAMETERS HERE*/) {\r\n" + 
					"      //TEST METHOD HERE\r\n" + 
					"      }";
		}
		#endregion

  		#region Private Methods
        private void initialize() {
        }
  		#endregion

		public DefaultPrirenorFamily()
		{
			this.initialize();
		}


	}

}
