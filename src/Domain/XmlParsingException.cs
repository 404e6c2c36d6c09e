/*
 * Signals that XML read by Parser did not have the expected node, element type or value.
 */
using System;

namespace Prireria.JiveTalk.Domain {
	public class XmlParsingException : Exception {
		public XmlParsingException() : base() {
		}
		public XmlParsingException(String msg) : base(msg) {
		}
		public XmlParsingException(String msg, Exception nested) : base(msg, nested) {
		}		
	}
}
