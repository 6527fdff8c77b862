/*
 * Contract for devices whose stored records can be downloaded as a sequence of strings, optionally
 * with Double progress reports, and then erased.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmerix.GarneRel.Monitors
{
	public interface IRecordedDataDownloadable
	{
		Task<IEnumerable<String>> DownloadAsync();
		Task<IEnumerable<String>> DownloadAsync(IProgress<Double> progress);
		Task EraseStoredDataAsync();
	}
}
