/*
 * Describes a touch gesture as a required contact count plus delegate hooks that a Performance
 * calls to begin, step, end, cancel and score it. The hooks and GameInterface are left out of XML
 * serialization, so only RequiredContacts round-trips.
 */
using System.Xml.Serialization;

namespace Microsoft.Xna.Framework.Input {
	/// <summary>
	/// Implementation of a gesture.
	/// </summary>
	public class Gesture {

		public int RequiredContacts = 1;

		[XmlIgnore]
		public GameInterface GameInterface = new GameInterface();

		public delegate void PerformDel(Performance performance);
		public delegate float ScoreDel(Performance performance);

		[XmlIgnore]
		public PerformDel BeginPerformance;
		[XmlIgnore]
		public PerformDel Perform;
		[XmlIgnore]
		public PerformDel EndPerformance;
		[XmlIgnore]
		public PerformDel CancelPerformance;
		[XmlIgnore]
		public ScoreDel Score;

		public void Cancel(Performance performance) {
			performance.CancelGesture();
		}

	}
}
