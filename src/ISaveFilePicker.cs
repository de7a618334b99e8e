/*
 * Contract for a platform save dialog whose result arrives later through OnActivityResult.
 */
using System.Threading.Tasks;

namespace OthelloDataAnalyzer
{
	public interface ISaveFilePicker
	{
		Task<object> PickSaveFileAsync(string defaultFileName, string mimeType = "text/csv");
		void OnActivityResult(int requestCode, int resultCode, object data);
	}
}
