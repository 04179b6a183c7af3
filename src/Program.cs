/*
 * Runs FormMain as the application's single window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace PsiKeepers {
	static class Program {
		[STAThread]
		static void Main() {
			Application.Run( new FormMain() );
		}
	}
}
