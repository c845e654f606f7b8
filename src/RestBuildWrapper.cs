/*
 * Sends build, publish, batch and target notifications to a remote service as HTTP POSTs of JSON.
 * Each notification names an endpoint relative to the configured address, sometimes with a query
 * string. Its body is a BuildHeader built from the id, process, target and parent target, either
 * alone or wrapped together with a log entry or build statistics. Open must run before any
 * notification; until then, and after Dispose, every post fails inside a swallowed try block and
 * nothing is sent. Posting blocks until the response arrives, and failures never reach the caller.
 */
using System;
using System.Net.Http;

using B3.CommonInterfacesKit;
using B3.CoreKit;

using Newtonsoft.Json;

namespace Console.CatapultCompiler
{
	public class RestBuildWrapper : IBuildServiceWrapper, IDisposable, IRemoteServiceProvider
	{
		#region properties
		private string mAddress;
		/// <summary>
		/// Created by Open and released by Dispose, so it is null outside that window.
		/// </summary>
		private HttpClient mClient;
		#endregion

		#region constructor
		public RestBuildWrapper(string remoteAddress)
		{
			mAddress = remoteAddress;
		}
		#endregion
		
		#region IBuildServiceWrapper
		public Exception OpenError { get; set; }

		/// <summary>
		/// The Uri constructor throws on a null or malformed address. Endpoint names are resolved
		/// against this base by standard URI rules, so a base path without a trailing slash loses
		/// its last segment.
		/// </summary>
		public void Open()
		{
			mClient = new HttpClient() { BaseAddress = new Uri(mAddress) };
		}
		
		/// <summary>
		/// Returns false instead of throwing and keeps the exception in OpenError; a successful
		/// call leaves any earlier OpenError in place.
		/// </summary>
		public bool TryOpen()
		{
			try
			{
				Open();
				return true;
			}
			catch(Exception ex)
			{
				OpenError = ex;
				return false;
			}
		}
		
		public void Close()
		{ }
		
		/// <summary>
		/// Reports success without contacting the service.
		/// </summary>
		public bool Ping()
		{
			return true;
		}
		
		#region Update messages
		/// <summary>
		/// For example, dx 5 posts the header JSON to IncProgress?dx=5.
		/// </summary>
		public void IncProgress(Guid id, int processId, string target, string parentTarget, int dx)
		{
			string requestParameters = string.Format("IncProgress?dx={0}", dx);
			
			PostHeaderRequest(requestParameters, id, processId, target, parentTarget);
		}
	
		public void IncProgress2(Guid id, int processId, string target, string parentTarget, int dx)
		{
			string requestParameters = string.Format("IncProgress2?dx={0}", dx);
			
			PostHeaderRequest(requestParameters, id, processId, target, parentTarget);
		}
	
		public void SetProgress(Guid id, int processId, string target, string parentTarget, int v, int max)
		{
			// For example, v 3 and max 10 give SetProgress?v=3&max=10.
			string requestParameters = string.Format("SetProgress?v={0}&max={1}", v, max);
			
			PostHeaderRequest(requestParameters, id, processId, target, parentTarget);
		}
	
	
		public void SetProgress2(Guid id, int processId, string target, string parentTarget, int v, int max)
		{
			string requestParameters = string.Format("SetProgress2?v={0}&max={1}", v, max);
			
			PostHeaderRequest(requestParameters, id, processId, target, parentTarget);
		}
		
		/// <summary>
		/// Unlike the progress calls, the log entry travels in the JSON body next to the header
		/// rather than in the query string.
		/// </summary>
		public void Log(Guid id, int processId, string target, string parentTarget, LogEntry data)
		{
			var message = new BuildNotificationLog()
			{
				Header = new BuildHeader(id, processId, target, parentTarget),
				Log = data
			};
			
			var json = JsonConvert.SerializeObject(message);

			PostBodyRequest("Log", json);
		}
		
		public void BuildStart(Guid id, int processId, string target, string parentTarget)
		{
			PostHeaderRequest("BuildStart", id, processId, target, parentTarget);
		}
	
	
		/// <summary>
		/// The output path and counts go in the body as BuildStats beside the header.
		/// </summary>
		public void BuildComplete(Guid id, int processId, string target, string parentTarget, string outputPath, int buildWarnings, int buildErrors, int ignoredWarnings)
		{
			PostBuildStats("BuildComplete", id, processId, target, parentTarget, outputPath, buildWarnings, buildErrors, ignoredWarnings);
		}
	
	
		public void BuildFailed(Guid id, int processId, string target, string parentTarget, string outputPath, int buildWarnings, int buildErrors, int ignoredWarnings)
		{
			PostBuildStats("BuildFailed", id, processId, target, parentTarget, outputPath, buildWarnings, buildErrors, ignoredWarnings);
		}
	
	
		public void PublishStart(Guid id, int processId, string target, string parentTarget)
		{
			PostHeaderRequest("PublishStart", id, processId, target, parentTarget);
		}
	
		public void PublishComplete(Guid id, int processId, string target, string parentTarget)
		{
			PostHeaderRequest("PublishComplete", id, processId, target, parentTarget);
		}
	
		public void PublishFailed(Guid id, int processId, string target, string parentTarget)
		{
			PostHeaderRequest("PublishFailed", id, processId, target, parentTarget);
		}
		#endregion
	
		#region Batch messages
		/// <summary>
		/// The endpoint name is BatchBuildStarted, which differs from the method name.
		/// </summary>
		public void BatchBuildStart(Guid id, int processId, string target, string parentTarget)
		{
			PostHeaderRequest("BatchBuildStarted", id, processId, target, parentTarget);
		}
	
		public void BatchBuildComplete(Guid id, int processId, string target, string parentTarget)
		{
			PostHeaderRequest("BatchBuildComplete", id, processId, target, parentTarget);
		}
		#endregion
	
		#region Target messages
		public void TargetStart(Guid id, int processId, string target, string parentTarget)
		{
			PostHeaderRequest("TargetStart", id, processId, target, parentTarget);
		}
	
	
		public void TargetComplete(Guid id, int processId, string target, string parentTarget)
		{
			PostHeaderRequest("TargetComplete", id, processId, target, parentTarget);
		}
		#endregion
		
		/// <summary>
		/// A second call finds null and does nothing, and later notifications are dropped silently.
		/// </summary>
		public void Dispose()
		{
			if (mClient != null)
				mClient.Dispose();
			
			mClient = null;
		}	
		#endregion
		
		#region BuildNotificationMessages
		/// <summary>
		/// Serialized with the property names Header and Log, which form the JSON body for the Log
		/// endpoint.
		/// </summary>
		private class BuildNotificationLog
		{
			public BuildHeader Header { get; set; }
			public LogEntry Log { get; set; }
		}
		
		private class BuildNotificationStats
		{
			public BuildHeader Header { get; set; }
			public BuildInformation BuildStats { get; set; }
		}
		#endregion
				
		#region communications helper
		/// <summary>
		/// Blocks on Task.Result. Any exception, including one from a null client or a failed
		/// connection, is swallowed and yields false, as does a non-success status.
		/// </summary>
		private bool PostBodyRequest(string request, string body)
		{
			HttpResponseMessage response = null;
			
			try
			{
				// the "await" will not work so revert to wait Task<>.Result
				response = mClient.PostAsync(request, new StringContent(body, System.Text.Encoding.UTF8, "application/json")).Result;
			}
			catch
			{
				// connection exception -- just so not raise an error
			}
			var success = (response != null) && response.IsSuccessStatusCode;
			// The response is disposed here because it is not returned, and success has already
			// been read from it.
			response?.Dispose();
			
			return success;
		}
		
		/// <summary>
		/// Header-only notifications send just the serialized BuildHeader as the body.
		/// </summary>
		private void PostHeaderRequest(string request, Guid id, int processId, string target, string parentTarget)
		{
			var header = new BuildHeader(id, processId, target, parentTarget);
			
			var json = JsonConvert.SerializeObject(header);

			PostBodyRequest(request, json);
		}
		
		private void PostBuildStats(string request, Guid id, int processId, string target, string parentTarget, string outputPath, int buildWarnings, int buildErrors, int ignoredWarnings)
		{
			var message = new BuildNotificationStats()
			{
				Header = new BuildHeader(id, processId, target, parentTarget),
				BuildStats = new BuildInformation(outputPath, buildWarnings, buildErrors, ignoredWarnings)
			};
			
			var json = JsonConvert.SerializeObject(message);

			PostBodyRequest(request, json);
		}

		#endregion		
	}
}
