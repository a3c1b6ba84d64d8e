/*
 * Checks three pieces of ConsoleInterface that need no platform loaded: how the buffer pool slices
 * and reuses buffers, how TOCSettings routes colored output to its handler, and that the retry
 * form answers with the button clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class MiscTests : RootTest
	{
		[Fact]
		public void BufferPoolMgrHandsOutSlicesAndGrowsWhenAllAreOut()
		{
			BufferPoolMgr Mgr = new BufferPoolMgr();
			Buffer First = Mgr.GetBuffer();
			// Slices are 2048 bytes, and 1024 of them share one array, so the 1025th request comes
			// from a new array.
			Assert.Equal(2048, First.Count);
			for (int Index = 1; Index < 1024; Index++)
			{
				Buffer Next = Mgr.GetBuffer();
				Assert.Same(First.Array, Next.Array);
				Assert.NotEqual(First.Offset, Next.Offset);
			}
			Assert.NotSame(First.Array, Mgr.GetBuffer().Array);

			Mgr.ReturnBuffer(First);
			// A returned buffer is handed out again before any fresh slice.
			Assert.Same(First, Mgr.GetBuffer());
			// Its count reads 1 after one AddRef and 0 after the matching Release.
			Assert.Equal(1, First.AddRef());
			Assert.Equal(0, First.Release());
		}

		[Fact]
		public void TOCSettingsRouteOutputToTheHandler()
		{
			TOCSettings Settings = NewSettings();
			Settings.Write(Color.Blue, "{0} of {1}", 1, 2);
			Settings.WriteLine(0xFF00FF00u, "green");
			Settings.WriteLine(Color.Red, "{0}!", "red");

			// Write keeps the formatted text as it is, and WriteLine adds Environment.NewLine.
			Assert.Equal(new[] { "1 of 2", "green" + Environment.NewLine, "red!" + Environment.NewLine }, Output.ConvertAll(Line => Line.Message).ToArray());
			Assert.Equal(Color.Blue, Output[0].TextColor);
			Assert.Equal(unchecked((int)0xFF00FF00u), Output[1].TextColor.ToArgb());
			// The default target directory is the name of the root folder.
			Assert.Equal("Root", Settings.TargetBaseDirectory);
			// With a null handler the line is dropped without an exception.
			new TOCSettings(null).WriteLine(Color.Black, "dropped");
		}

		[Fact]
		public void TheRetryFormAnswersTheButtonClicked()
		{
			using (ConnectToConsoleRetryForm Form = new ConnectToConsoleRetryForm())
			{
				Form.Message = "Connect again?";
				// Clicking Retry once the form is up ends ShowDialog, so no user is needed.
				Form.Shown += (Sender, Args) => ((Button)Form.Controls["mButtonRetry"]).PerformClick();
				Assert.Equal(DialogResult.Retry, Form.ShowDialog());
				Assert.Equal("Connect again?", Form.Controls["mDisplayMessage"].Text);
			}
		}
	}
}
