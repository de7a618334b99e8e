/*
 * Shows the Android create-document dialog for saving a file. PickSaveFileAsync launches the
 * system picker with request code 9999 and returns a task. That task completes only when the
 * hosting activity forwards its result to OnActivityResult. The result is the chosen Uri boxed as
 * object, or null when the user cancels or no data comes back. Only the latest call's completion
 * source is kept, so only its task is completed.
 */
using Android.App;
using Android.Content;
using Android.Net;
using System.Threading.Tasks;
using Uri = Android.Net.Uri;

namespace OthelloDataAnalyzer.Platforms.Android
{
	public class SaveFilePicker : ISaveFilePicker
	{
		private readonly Activity _activity;
		private TaskCompletionSource<Uri> _tcs;

		public SaveFilePicker(Activity activity)
		{
			_activity = activity;
		}

		public Task<object> PickSaveFileAsync(string defaultFileName, string mimeType = "text/csv")
		{
			_tcs = new TaskCompletionSource<Uri>();
			var intent = new Intent(Intent.ActionCreateDocument);
			intent.AddCategory(Intent.CategoryOpenable);
			intent.SetType(mimeType);
			intent.PutExtra(Intent.ExtraTitle, defaultFileName);
			_activity.StartActivityForResult(intent, 9999);
			return _tcs.Task.ContinueWith(t => (object)t.Result);
		}

		public void OnActivityResult(int requestCode, int resultCode, object data)
		{
			if (requestCode == 9999)
			{
				if (resultCode == (int)Result.Ok && data is Intent intentResult && intentResult.Data != null)
				{
					_tcs?.TrySetResult(intentResult.Data);
				}
				else
				{
					_tcs?.TrySetResult(null);
				}
			}
		}
	}
}
