/*
 * An assembly-level attribute that holds an expiration date as the unparsed string given to its
 * constructor.
 */
using System;
using System.Reflection;

namespace WinPanel
{
  [AttributeUsage(AttributeTargets.Assembly)] public class ExpirationDateAttribute : Attribute
  {
		public string ExpirationDate { get; set; }
    public ExpirationDateAttribute(string value)
    {
      ExpirationDate = value;
    }
  }
}
