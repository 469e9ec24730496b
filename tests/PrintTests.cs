using System;
using System.IO;
using Xunit;

namespace Connect.Tests
{
	/// <summary>Through CUPS (stubs/setup.sh) to the stand-in label printer on 127.0.0.1:9100.</summary>
	public class PrintTests
	{
		private static readonly string Jobs = Path.Combine(Host.Root, "labels");
		/// <summary>
		/// Created once for the class, so it listens on port 9100 for every print test.
		/// </summary>
		private static readonly LabelPrinter.LabelPrinter Printer = new LabelPrinter.LabelPrinter(9100, Jobs);

		/// <summary>
		/// Left without its closing brace so callers can append "}" or more fields. The keys "Name"
		/// and "CODE" differ in case from the placeholders, and Printed expects them to match
		/// anyway: row 0 gives Anna and 1, row 1 gives Ben and 2, with the template repeated per
		/// row.
		/// </summary>
		private const string Labels = "{\"template\":\"^XA^FD{{{name}}}^FS^FD{{{code}}}^FS^XZ\",\"data\":{\"Name\":[\"Anna\",\"Ben\"],\"CODE\":[\"1\",\"2\"]}";
		private const string Printed = "^XA^FDAnna^FS^FD1^FS^XZ^XA^FDBen^FS^FD2^FS^XZ";

		private static string Print(string json)
		{
			var mark = Host.Output.Mark;
			Host.Start().Open("zplprint:" + Uri.EscapeDataString(json));
			// The text after the prefix is the job file's path; 30 seconds allows for the trip
			// through the print system.
			return File.ReadAllText(Host.Output.WaitFor("[printer] ", mark, 30).Substring("[printer] ".Length));
		}

		[Fact]
		public void LabelsAreMergedAndPrintedInOrder()
		{
			Assert.Equal(Printed, Print(Labels + "}"));
		}

		[Fact]
		public void PrinterIsFoundByNameOrReported()
		{
			var mark = Host.Output.Mark;
			Host.Start().Open("zplprint:" + Uri.EscapeDataString(Labels + ",\"printMode\":\"specifyName\",\"searchPrinter\":\"NoSuchPrinter\"}"));
			Host.Output.WaitFor("[alert] Error Printing: No printer found for 'NoSuchPrinter'.", mark);
			Assert.Equal(Printed, Print(Labels + ",\"printMode\":\"specifyName\",\"searchPrinter\":\"gk420d\"}"));
			// Only the second, correctly named request may produce a job.
			Assert.Single(Host.Output.Since(mark), line => line.StartsWith("[printer] "));
		}

		[Fact]
		public void DialogAsksForThePrinter()
		{
			var mark = Host.Output.Mark;
			// In dialog mode the bad searchPrinter must not stop printing; the alert line is the
			// prompt for a printer.
			Assert.Equal(Printed, Print(Labels + ",\"printMode\":\"dialog\",\"searchPrinter\":\"NoSuchPrinter\"}"));
			Assert.Contains("[alert] Print: Choose the printer for the labels.", Host.Output.Since(mark));
		}

		[Fact]
		public void LabelsAreFetchedFromAUrl()
		{
			File.WriteAllText(Path.Combine(Host.ServerFolder, "labels.json"), Labels + "}");
			var mark = Host.Output.Mark;
			Host.Start().Open("zplprint:" + Host.ServerUrl + "labels.json");
			Assert.Equal(Printed, File.ReadAllText(Host.Output.WaitFor("[printer] ", mark, 30).Substring("[printer] ".Length)));
		}

		[Fact]
		public void InconsistentDataIsNotPrinted()
		{
			var app = Host.Start();
			var mark = Host.Output.Mark;
			// Two names but one code, so the columns differ in length.
			app.Open("zplprint:" + Uri.EscapeDataString("{\"template\":\"^XA^FD{{{name}}}^FD{{{code}}}^XZ\",\"data\":{\"name\":[\"Anna\",\"Ben\"],\"code\":[\"1\"]}}"));
			// The code column is missing altogether; the test expects both requests to give the
			// same alert, so the count is 2.
			app.Open("zplprint:" + Uri.EscapeDataString("{\"template\":\"^XA^FD{{{name}}}^FD{{{code}}}^XZ\",\"data\":{\"name\":[\"Anna\"]}}"));
			Assert.Equal(2, Host.Output.Since(mark).FindAll(line => line == "[alert] Error Printing: Could not find valid ZPL data").Count);
		}
	}
}
