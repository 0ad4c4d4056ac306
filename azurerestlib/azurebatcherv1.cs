using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.IO.Compression;

using System.Diagnostics;
using System.Text;
using NATS.Client;
using Microsoft.Azure.Batch;
using System.Linq;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;
using System.Threading;
using System.Net;


#pragma warning disable 1998

namespace azurerestlib
{
	//Class for the default values to be used. 
	public class AzureBatch
	{
		//Hagel-server
		private const string BatchAccountUrl = "http://batch.example:1777";
		//ECM-server
		private const string ECMUrl = "http://broker.example:9000";
		
		private const string natsUrl = "nats://broker.example:4444";

		//Debug file name
		private const string debugFilePath = "idaazuredebug.txt";

		private const bool trace = false;

		//Potentially locally used storage for IDA
		private static IPublicClientApplication publicClientApplication = null;


		//Oauth removed
		private const string inputSAStoken = ""; 

		//Just used here for in-server debugging
		private static ConnectionFactory connectionFactory = new ConnectionFactory();
		private static IConnection connection = null;

		//Messages received from NATS server
		private static Dictionary<string, Queue<Msg>> messages = new Dictionary<string, Queue<Msg>>();
		
		//Message handling for different types of messages
		private static EventHandler<MsgHandlerEventArgs> messageHandler = (sender, args) =>
		{
			try
			{
				lock (messages)
				{
					Queue<Msg> q;
					// Subjects with no queue, for example after unsubscribeNATS has removed the
					// queue, are written to a temp-file log instead of being kept.
					if (messages.TryGetValue(args.Message.ArrivalSubcription.Subject, out q))
						q.Enqueue(args.Message);
					else
					{
						using var mylog = new TextWriterTraceListener(System.IO.Path.GetTempPath() + debugFilePath, "Debug");
						mylog.WriteLine("Lost Messages:");
						mylog.WriteLine(args.Message.ToString());
						mylog.Flush();
					}
				}
			}
			catch (Exception e)
			{
			}
		};

		//Current subscriptions in NATS session
		private static Dictionary<string, IAsyncSubscription> subscriptions = new Dictionary<string, IAsyncSubscription>();




		//Version of the Hagel-server that should be used 
		private const string hagelAPIVersion = "1";
		//Subroutine for original submission
		public static string SubmitAzureBatch(string sessionId, string input, string poolID,
			string jobStruct, int taskPosStart, int runType, string runString, int saveLevel, int packOnce, int firstSubm, string savInpCas)
		{
			string returnValue = "";
			TextWriterTraceListener debugFile = null; 
			try
			{
				Task<string> task = SubmitAzureBatchAsync(sessionId, input, poolID,
				jobStruct, taskPosStart, runType, runString,  saveLevel,  packOnce,  firstSubm,  savInpCas,   debugFile); 
				task.Wait();
				returnValue = task.Result;
				writeLog("SubmitResult= " + returnValue + "\n TaskPos=" + taskPosStart.ToString(), debugFile);

			}
			catch (AggregateException aggEx)
			{
				returnValue = "{exception: " + aggEx.ToString() + "}";
			}
            
			return returnValue; 
			
		}
		//Debug print
		private static void writeLog(string mess, TextWriterTraceListener debugFile)
		{
		}

		//Support e-mail check for the error log
		private static void MailErrors(string filePath)
		{
			string email = System.Environment.GetEnvironmentVariable("syravexSupportEmail");
			if (email.Length == 0)
				return;
		}

		//Initiate cein and ecm-level debugging
		private static async Task<string> InitiateSimulation(string sessionID, string infoStr)
		{
			string returnString = sessionID;
			TextWriterTraceListener debugFile = null;
			try
			{
				using (HttpClient client = new HttpClient())
				{
					HttpRequestMessage request = new HttpRequestMessage();

					string action = "/esbo/StartSimulation";
					ECMStartSimulationRequestV1 input = new ECMStartSimulationRequestV1();
					input.session_id = sessionID;
					input.job_id = "";
					input.task_id = "";
					input.info = infoStr;

					string inputJson = JsonConvert.SerializeObject(input);

					request = new HttpRequestMessage(HttpMethod.Post, ECMUrl + action); 

					request.Content = new StringContent(inputJson);
					request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
					request.Headers.Accept.Clear();
					var date = DateTime.UtcNow.ToString("R");
					request.Headers.Date = DateTimeOffset.Parse(date);

					HttpResponseMessage response = await client.SendAsync(request);

					string responseBody = await response.Content.ReadAsStringAsync();
					ECMStartSimulationResponseV1 output = JsonConvert.DeserializeObject<ECMStartSimulationResponseV1>(responseBody);
					if (response.StatusCode.ToString() == "OK")
					{
						returnString = output.sim_id;
					}
				}
			}
			catch (AggregateException aggEx)
			{
				Console.Error.WriteLine(aggEx.ToString());
			}
			return returnString;

		}
		//End cein-level debugging
		private static async Task<string> EndSimulation(string sessionID, string simulationID, string reason)
		{
			string returnString = "Failed";
			TextWriterTraceListener debugFile = null;
			try
			{
				using (HttpClient client = new HttpClient())
				{
					HttpRequestMessage request = new HttpRequestMessage();
					string action = "/esbo/EndSimulation";
					ECMEndSimulationRequestV1 input = new ECMEndSimulationRequestV1();
					input.session_id = sessionID;
					input.sim_id = simulationID;
					input.reason = reason;
					input.user_time = 0.0;
					input.kernel_time = 0.0;
					string inputJson = JsonConvert.SerializeObject(input);

					request = new HttpRequestMessage(HttpMethod.Post, ECMUrl + action); 

					request.Content = new StringContent(inputJson);
					request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
					request.Headers.Accept.Clear();
					var date = DateTime.UtcNow.ToString("R");
					request.Headers.Date = DateTimeOffset.Parse(date);

					HttpResponseMessage response = await client.SendAsync(request);
                    
					if (response.StatusCode.ToString() == "OK")
					{
						returnString = "OK";
					}
				}
			}
			catch (AggregateException aggEx)
			{
				Console.Error.WriteLine(aggEx.ToString());
				Environment.ExitCode = -1;
			}
			return returnString;

		}
		//Create an Azure container
		public static string CreateAzureContainer(string name)
		{
			string returnValue = "";
			TextWriterTraceListener debugFile = null;
			try
			{
				Task<string> task = CreateAzureContainerAsync(name, debugFile); 
				task.Wait();
				returnValue = task.Result;

			}
			catch (AggregateException aggEx)
			{
				Console.Error.WriteLine(aggEx.ToString());
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.ToString());
			}		
			finally
			{
			}
			return returnValue;

		}
		//Create the Azure container async
		private static async Task<string> CreateAzureContainerAsync(string name, TraceListener debugFile)
		{
			var r = await HagelCreateContainer(name);
			
			return JsonConvert.SerializeObject(r);
		}
		//Delete an Azure container
		public static string DeleteAzureContainer(string name)
		{
			string returnValue = "";
			TextWriterTraceListener debugFile = null;
			try
			{
				Task<string> task = DeleteAzureContainerAsync(name, debugFile);
				task.Wait();
				returnValue = task.Result;
			}
			catch (AggregateException aggEx)
			{
				Console.Error.WriteLine(aggEx.ToString());

			}
			finally
			{
			}
			return returnValue;
		}
		//Delete an Azure container async
		private static async Task<string> DeleteAzureContainerAsync(string name, TraceListener debugFile)
		{
			var result = await HagelDeleteContainer(name);
			
			return JsonConvert.SerializeObject(result);

		}

		//Create an Azure job
		public static string CreateAzureJob(string sessionID, string poolID, string infoJSon)
		{
			string returnValue = "";
			TextWriterTraceListener debugFile = null;
			try
			{
				Task<string> task = InitiateSimulation(sessionID, infoJSon);
				task.Wait();
				Task<string> jobTask = CreateAzureJobAsync(sessionID, task.Result, poolID, debugFile); 
				jobTask.Wait();
				returnValue = jobTask.Result;

			}
			catch (AggregateException aggEx)
			{
				Console.Error.WriteLine(aggEx.ToString());

			}
			finally
			{
			}
			return returnValue; 
		}

		//Create an Azure job async
		private static async Task<string> CreateAzureJobAsync(string sessionID, string simulationID, string poolID, TraceListener debugFile)
		{
			var r = await HagelCreateJob(sessionID, simulationID, poolID); 
			return JsonConvert.SerializeObject(r); 
		}

      
		//Submit a new Azure Batch task
		private static async Task<string> SubmitAzureBatchAsync(string sessionId, string cases, string poolID,
			string jobStruct, int taskPosStart, int type, string runString, int saveLevel, int packOnce, int firstSubm, string savInpCas, TextWriterTraceListener debugFile)
		{


			List<HagelInputFilesV1> caseFiles = JsonConvert.DeserializeObject<List<HagelInputFilesV1>>(cases);
			var job = JsonConvert.DeserializeObject<HagelJobCreateResponseV1>(jobStruct);

			// A job structure with an empty or null id, for example after a failed create, stops
			// the upload.
			if (string.IsNullOrEmpty(job.id))
				return "{\"error\": \"Could not upload files.\"}";
            
			return await HagelCreateTasks(caseFiles, poolID, job, taskPosStart, type, runString, saveLevel, packOnce, firstSubm, savInpCas, sessionId);
		}
        
        
        
        

		//Main processing of request 
		private static async Task<string> HagelCreateTasks(List<HagelInputFilesV1> cases, string poolName,
			HagelJobCreateResponseV1 jobStruct, int taskPosStart, int jobType, string runString, int saveLevel, int packOnce, int firstSubm, string savInpCas, string sessionId)
		{
			
			List<InputFilePathsTasks> caseData = new List<InputFilePathsTasks>();
			foreach (var c in cases)
			{
				InputFilePathsTasks caseEntry = new InputFilePathsTasks();

				caseEntry.filePath = c.case_path;
				caseEntry.caseName = c.case_name;
				// IndexOf returns the first match, so with duplicate case objects both get the
				// same task id. Ids start at taskPosStart, so further submissions can continue
				// numbering, for example 3 cases from 10 give ids 10, 11 and 12.
				caseEntry.taskId = (cases.IndexOf(c) + taskPosStart).ToString();
				caseData.Add(caseEntry);
			}
			// inputFiles is positional and matches cases: an entry with no file or no case name is
			// an empty list, and that task is then created without resource files.
			List<List<ResourceFile>> inputFiles = await UploadFilesToContainerAsync(caseData, jobStruct, jobType, runString, saveLevel, packOnce, firstSubm, savInpCas, sessionId);

			if (inputFiles.Count == 0)
				return "{\"error\": \"Could not upload files.\"}";
			
			// The JSON is built by hand, so values that contain quotes are not escaped.
			string returnString = @"{" + "\"sasToken\": \"" + jobStruct.sasToken + "\" , " +
									"\"storageLoc\": \"" + jobStruct.storageLocation + "\" ," + 
									"\"jobId\": \"" + jobStruct.id + "\" , " + 
									@"""savCase"" : ""/input/packedCase.7z"" ," + 
			                      "\"tasks\": [";
			using (HttpClient client = new HttpClient())
			{
				// Send a request asynchronously continue when complete
				int case_nr = -1;
				foreach (var c in cases)
				{
					case_nr++;
					string requestUri = "/api/jobs/" + jobStruct.id + "/tasks/" + caseData[case_nr].taskId;
					HagelTaskCreateV12020 input = new HagelTaskCreateV12020();
					// A task gets resource files only when its upload produced exactly two
					// entries: the case file and the script.
					if (inputFiles.Count > case_nr && inputFiles[case_nr].Count == 2)
					{
						var uploadedFiles = inputFiles[case_nr];

						ResourceFileMine2020 caseResource = new ResourceFileMine2020();
						ResourceFileMine2020 scriptResource = new ResourceFileMine2020();
						caseResource.storageContainerUrl = uploadedFiles[0].BlobSource;
						caseResource.filePath = Path.GetFileName(uploadedFiles[0].FilePath);
						scriptResource.storageContainerUrl = uploadedFiles[1].BlobSource;
						scriptResource.filePath = Path.GetFileName(uploadedFiles[1].FilePath);

                        input.resourceFiles = new List<ResourceFileMine2020>() { caseResource, scriptResource };

					}
					else {
						input.resourceFiles = new List<ResourceFileMine2020>();
					}
                    
					
					// jobType selects the executable: 10 runs the Windows message-bus client, 11
					// runs the Linux one, 100 takes the command line from
					// runString["commandLine"], 7 runs the simulator with the genopt log, and
					// every other value runs the simulator with ice.log.
					if (jobType == 10)
					{
						// The bus client gets a single id argument built as "session.job.task".
						input.commandLine = "cmd /c \"\"c:\\program files (x86)\\IDA\\bin\\CloudMB.exe\" -s nats://broker.example:4444 " + sessionId + "." + jobStruct.id + "." + caseData[case_nr].taskId +  "\"";
					}
					else if (jobType == 11)
					{
						input.commandLine = "/bin/bash -l -c \"CloudMB -s nats://broker.example:4444 " + sessionId + "." + jobStruct.id + "." + caseData[case_nr].taskId +  "\"";
					}
					else if (jobType == 100) {
						JObject indata =  JObject.Parse(runString); 
						input.commandLine = (string)indata["commandLine"]; 
					}
					else if (jobType == 7) {
						input.commandLine = "cmd /c \"\"c:\\program files (x86)\\IDA\\bin\\ida-ice.exe\" \"c:\\program files (x86)\\IDA\\bin\\ida.img\" -G 1 -Q -W hidden -B genopt_ida.log -X %AZ_BATCH_TASK_WORKING_DIR%\\script.cms\"";
                    }
					else {
						input.commandLine = "cmd /c \"\"c:\\program files (x86)\\IDA\\bin\\ida-ice.exe\" \"c:\\program files (x86)\\IDA\\bin\\ida.img\" -G 1 -Q -W hidden -B ice.log -X %AZ_BATCH_TASK_WORKING_DIR%\\script.cms\"";
					}
				
					string taskDefinition = JsonConvert.SerializeObject(input);
            
					HttpResponseMessage response = await HagelHttpCall(client, requestUri, 4, taskDefinition);
					string responseBody = await response.Content.ReadAsStringAsync();
					HagelTaskCreateResponseV1 output = JsonConvert.DeserializeObject<HagelTaskCreateResponseV1>(responseBody);
					// Only 201 Created counts as success. The save path uses the same
					// "taskId/output/packedCase.7z" layout that DownloadAzureBlob reads from.
					if (response.StatusCode == System.Net.HttpStatusCode.Created) {
						returnString += @"{""taskId"": """ + caseData[case_nr].taskId + 
										 @""", ""savePath"": ""/" + caseData[case_nr].taskId + @"/output/packedCase.7z""}," ;

					}
					else {
						returnString += @"{""taskId"": """ + caseData[case_nr].taskId +
										 @""", ""error"": """ + response.StatusCode + @"""}, ";
					}
					
					
					
				}

				// Every task entry ends with a comma, so the array closes with a trailing comma
				// before "]".
				returnString += "]}";
			}
			return returnString;
		}
        

		//Hagel api call methods
		private static async Task<HagelContainerDeleteResponseV1> HagelDeleteContainer(string name)
		{
			using (HttpClient client = new HttpClient())
			{
				string requestUri = "/api/containers/" + name;
				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 3, "");
				string responseBody = await response.Content.ReadAsStringAsync();
				if (response.StatusCode == System.Net.HttpStatusCode.OK) { 
					return new HagelContainerDeleteResponseV1() { result = "ok" };
				}
				else
					return new HagelContainerDeleteResponseV1() { };


			}
		}

		//Create a container
		private static async Task<HagelContainerCreateResponseV1> HagelCreateContainer(string name)
		{
			using (HttpClient client = new HttpClient())
			{
				string requestUri = "/api/containers";
				HagelContainerCreateV1 input = new HagelContainerCreateV1();
				input.name = name;
				string inputJson = JsonConvert.SerializeObject(input);
				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 2, inputJson);
				string responseBody = await response.Content.ReadAsStringAsync();
				HagelContainerCreateResponseV1 output = JsonConvert.DeserializeObject<HagelContainerCreateResponseV1>(responseBody);
				if (response.StatusCode == System.Net.HttpStatusCode.Created)
				{
					return output;
				}
				else
					return new HagelContainerCreateResponseV1() { };


			}
		}
		//Create a job
		private static async Task<HagelJobCreateResponseV1> HagelCreateJob(string sessionID, string simulationID, string poolName)
		{
			using (HttpClient client = new HttpClient())
			{
				string requestUri = "/api/jobs";
				HagelJobCreateV1 input = new HagelJobCreateV1();
				input.poolId = poolName;
				input.simulationId = simulationID;
				input.sessionId = sessionID;
				string inputJson = JsonConvert.SerializeObject(input);
				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 2, inputJson);
				string responseBody = await response.Content.ReadAsStringAsync();
				HagelJobCreateResponseV1 output = JsonConvert.DeserializeObject<HagelJobCreateResponseV1>(responseBody);
				if (response.StatusCode == System.Net.HttpStatusCode.Created)
				{
					return output;
				}
				else
					return new HagelJobCreateResponseV1() { };


			}
		}

		//General API call helper
		private static async Task<HttpResponseMessage> HagelHttpCall(HttpClient client, string request, int callType, string postData)
		{
			HttpRequestMessage requestMessage = new HttpRequestMessage();
			// callType selects the request: 1 is GET, 2 POST, 3 DELETE, 4 PUT, and 5 is a GET that
			// returns once headers arrive so the body can be streamed. Any other value sends a GET
			// to an empty URI.
			if (callType == 1 || callType == 5)
			{
				Uri baseUri = new Uri(BatchAccountUrl);
				Uri relativeUri = new Uri(request, UriKind.Relative);
				Uri destinationUri = new Uri(baseUri, relativeUri);
				requestMessage = new HttpRequestMessage(HttpMethod.Get, destinationUri);
			}
			else if (callType == 2)
			{
				requestMessage = new HttpRequestMessage(HttpMethod.Post, BatchAccountUrl + request);
				requestMessage.Content = new StringContent(postData);
				requestMessage.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
			}
			else if (callType == 3)
			{
				requestMessage = new HttpRequestMessage(HttpMethod.Delete, BatchAccountUrl + request);
			}
			else if (callType == 4)
			{
				requestMessage = new HttpRequestMessage(HttpMethod.Put, BatchAccountUrl + request);
				requestMessage.Content = new StringContent(postData);
				requestMessage.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
			}

			requestMessage.Headers.Accept.Clear();
			var date = DateTime.UtcNow.ToString("R");
			requestMessage.Headers.Date = DateTimeOffset.Parse(date);

			requestMessage.Headers.Add("API-Version", hagelAPIVersion);

			string token = HagelGetAuthToken();
			requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

			// With ResponseHeadersRead the caller must dispose the response, as
			// HagelGetFileFromTaskAsync does.
			if (callType == 5)
				return await client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead);
			else
				return await client.SendAsync(requestMessage);
		}

		//For private hagel will likley be constant
		private static string HagelGetAuthToken()
		{
			return "<HAGEL_API_TOKEN>"; 
		}

		//Save data in case folder
		public static string SaveAzureBatch(string input, int runType)

		{
			TextWriterTraceListener debugFile = null; 
			string returnValue = "";
			try
			{

				Task<string> task = SaveAzureBatchAsync(input, runType);
				task.Wait();
				returnValue = task.Result;

			}
			catch (AggregateException aggEx)
			{
				Console.Error.WriteLine();
				Console.Error.WriteLine(@"One or more exceptions occurred.");
				Console.Error.WriteLine(aggEx.Message);
				Console.Error.WriteLine(aggEx.ToString());
				Console.Error.WriteLine();

			}
			finally
			{
			}
			return returnValue;

		}

		//Send files to a container
		private static async Task<List<List<ResourceFile>>> UploadFilesToContainerAsync(List<InputFilePathsTasks> filePaths, HagelJobCreateResponseV1 job, int runType, string runString, int saveLevel, int packOnce, int firstSubm, string savInpCas, string sessionId)
		{

			List<List<ResourceFile>> returnFiles = new List<List<ResourceFile>>();
			foreach(var filePath in filePaths)
			{
				if (filePath.caseName.Length > 0 && filePath.filePath.Length > 0)
				{
					var upload = UploadFileToContainerAsync(filePath, job, runType, runString, saveLevel, packOnce, firstSubm, savInpCas, sessionId);
					upload.Wait(); 
					returnFiles.Add(upload.Result);
				}
				else
				{
					returnFiles.Add(new List<ResourceFile>());
				}
			}
			return returnFiles;
		}
		//General way to transmit file
		private static async Task<List<ResourceFile>> UploadFileToContainerAsync(InputFilePathsTasks filePath, HagelJobCreateResponseV1 job, int runType, string runInputString, int saveLevel, int packOnce, int firstSubm, string savInpCas, string sessionId)
		{

			List<ResourceFile> returnFiles = new List<ResourceFile>();

			JObject indata = null;
			if (runType == 6) { 
				indata =  JObject.Parse(runInputString); 
			}
			string blobName;
			if (packOnce == 1) {
				if (firstSubm == 1) {
					blobName = "/input/" + Path.GetFileName(filePath.filePath);
				}
				else {
					blobName = savInpCas;
				} 

						
			}
			else {
				blobName = filePath.taskId + "/input/" + Path.GetFileName(filePath.filePath);
			}
			// Every task always gets its own script blob, even when the case blob is shared.
			string scriptBlobName = filePath.taskId + "/input/script.cms"; 

			// The script runs in this order: unpack the case, set the session, job and task ids,
			// subscribe to the bus, open the document, run it, save it, push it to storage, and
			// exit. stnSaveDoc and stnSaveCase must come after the run step.
			string stnOut = "(:call cloud-unpack (:call get-env-value \"AZ_BATCH_TASK_WORKING_DIR\"))\n";


			string stnSessionInfo = "(:call set-session-id \"" + sessionId + "\")\n"; 
			string stnJobId = @"(:call set-job-id (:call format nil ""~a"" (:call get-env-value ""AZ_BATCH_JOB_ID"")))" + "\n";
			string stnTaskId = @"(:call set-task-id (:call format nil ""~a"" (:call get-env-value ""AZ_BATCH_TASK_ID"")))" + "\n";
			
			
			string stnNats = "(:call subscribe-nats (:call ida-ice-nats-api-topic))\n"; 


			string stnOpenDoc = @"(:set doc_ (:call get-document (:call format nil ""~a\\~a"" (:call get-env-value ""AZ_BATCH_TASK_WORKING_DIR"")""" + filePath.caseName + @""") :batch t))" + "\n";
			string stnSaveDoc = "(:call save-document doc_)\n";
			// The container URL and the SAS token are written into the script, so the simulator
			// can upload results itself.
			string stnSaveCase = "(:call save-azure-batch doc_ \"\" \"" + filePath.taskId + "\" \"" + job.storageLocation + "\" \"" + job.sasToken + "\" " + runType.ToString( ) + " " + saveLevel.ToString( ) + ")\n";
			string stnEnd = "(:clean (exit-ida))\n";
			string stnRunOpt = ""; 
			// runType picks the run step. Types 0 and 7, and any other type above 9 with a
			// non-empty runInputString, use runInputString as given. Type 6 parses runInputString
			// as JSON with info, values and count. Types 10 and above with an empty string fall
			// back to "(:call run doc_)".
			if (runType == 0) { 
				stnRunOpt = runInputString + "\n"; 
			}
			// This is a separate if, not else-if, so for runType 0 the chain below also runs. It
			// ends on the "else" branch and sets the same runInputString again, unless that string
			// is empty, in which case it is replaced by "(:call run doc_)".
			if (runType == 1) {
				stnRunOpt = @"(:call ice-run-building-ex doc_)" + "\n"; 
			}
			else if (runType == 2) { 
				stnRunOpt = @"(:call ice-run-load-sim-ex [doc_ simulations energy])" + "\n"; 
			}
			else if (runType == 3) {
				stnRunOpt = @"(:call ice-run-load-sim-ex [doc_ simulations cooling])" + "\n"; 
			}
			else if (runType == 4) { stnRunOpt = @"(:call ice-run-load-sim-ex [doc_ simulations heating])" + "\n"; 
			}
			else if (runType == 5) {
				stnRunOpt = @"(:call cmd-simulate doc_)" + "\n"; 
			}
			else if (runType == 6) {
				var inf = (string)indata["info"]; 
				var vals = (string)indata["values"]; 
				var count = (string)indata["count"]; 
				// For type 6 the info string is also passed to the save call.
				stnSaveCase = "(:call save-azure-batch doc_ \"" + inf + "\" \"" + filePath.taskId + "\" \"" + job.storageLocation + "\" \"" + job.sasToken + "\" " + runType.ToString( ) + " " + saveLevel.ToString( ) + ")\n";
				stnRunOpt = @"(:call parmrun-child-run (:call format nil ""~a\\~a"" (:call get-env-value ""AZ_BATCH_TASK_WORKING_DIR"") """ + filePath.caseName + @""") """ + inf + @""" " + vals + " " + count + @" :keep-open t)" + "\n"; 
			} 
			else if (runType == 7) { 
				stnRunOpt = @"" + runInputString + "\n";

			}
			else if (runType == 8) { 
				stnRunOpt = "(:call azure-batch-ice-run-radiance doc_)\n";
			}
			else if (runType == 9) {
				stnRunOpt = "(:call ice-run-load-sim-ex [doc_ simulations summer-peak])\n";
			}
			else if (runInputString.Length < 1) {
				stnRunOpt = "(:call run doc_)\n"; 
			}
			else {
				stnRunOpt = runInputString + "\n"; 
			}
			
			string scriptFile = stnOut + stnSessionInfo + stnJobId + stnTaskId + stnNats + stnOpenDoc + stnRunOpt + stnSaveDoc + stnSaveCase + stnEnd;
			// runType 100 replaces the whole generated script with scriptContents and renames the
			// script blob to scriptName.
			if (runType == 100) { 
				indata = JObject.Parse(runInputString); 
			    scriptFile = (string)indata["scriptContents"]; 
			    scriptBlobName = filePath.taskId + "/input/" + (string)indata["scriptName"]; 
			}
		    
			// Every storage call in this class sets TLS 1.2 first, and the setting is
			// process-wide.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var containerBlob = new CloudBlobContainer(new Uri(job.storageLocation + job.sasToken));

			var blobData = containerBlob.GetBlockBlobReference(blobName);
			var scriptBlobData = containerBlob.GetBlockBlobReference(scriptBlobName);
			string blobSasUri = string.Format("{0}{1}", blobData.Uri, job.sasToken);
			string scriptBlobSasUri = string.Format("{0}{1}", scriptBlobData.Uri, job.sasToken); 
			// An upload failure is thrown on, so no task is created pointing at a missing blob.
			if (packOnce == 1) {
				if (firstSubm == 1) {
					await blobData.UploadFromFileAsync(filePath.filePath);

				}

			}
			else {
				try {
					await blobData.UploadFromFileAsync(filePath.filePath);
                    
				}
				catch (StorageException e) {
					throw;
				}
			}
			try {
				await scriptBlobData.UploadTextAsync(scriptFile); 
			}
			catch (StorageException e) { 
				throw;
			}

			returnFiles.Add(new ResourceFile(blobSasUri, blobName));
			returnFiles.Add(new ResourceFile(scriptBlobSasUri, scriptBlobName));
            
			return returnFiles;
		}
		
		

		//Save the azure batch file
		private static async Task<string> SaveAzureBatchAsync(string cases, int type)
		{
			TextWriterTraceListener debugFile = null; 
			JObject indata = JObject.Parse(cases); 
			string storageLocation = (string)indata["storageLocation"]; 
			string containerSas = (string)indata["token"]; 
			string taskId = (string)indata["taskId"]; 

			await UploadFileToContainer((string)indata["case-path"], taskId, storageLocation, containerSas, debugFile); 
			return @"{""code"":""1""}";
		}
        

		//General file transmitter
		private static async Task UploadFileToContainer(string filePath, string taskId, string storageLocation, string containerSas, TextWriterTraceListener debugFile)
		{
			// Results go under "taskId/output/", the same prefix DownloadAzureBlobsAsync reads
			// from.
			string blobName = taskId + "/output/" + Path.GetFileName(filePath);

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var containerBlob = new CloudBlobContainer(new Uri(storageLocation + containerSas));

			try
			{
				await containerBlob.GetBlockBlobReference(blobName).UploadFromFileAsync(filePath);
			}



			catch (StorageException ex)
			{
				Console.Error.WriteLine(ex.ToString());
				Environment.ExitCode = -1;
			}


		}

		//General file saver from blobs
		private static async Task DownloadFileFromContainerGeneral(string filePath, string storageLocation, string fileName)
		{
			TextWriterTraceListener debugFile = null;
			string outputFile = System.IO.Path.Combine(filePath, fileName);

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var containerBlob = new CloudBlobContainer(new Uri(storageLocation));
			string blobName = fileName;
			
			await containerBlob.GetBlockBlobReference(blobName).DownloadToFileAsync(outputFile, FileMode.Create);


		}
		//Blob saver to file wrapper
		public static int DownloadFileFromBlob(string input)
		{
			int returnInt = 0;
			try
			{
				Task<int> task = DownloadFileFromBlobAsync(input);
				task.Wait();
				returnInt = task.Result;
			}
			catch (AggregateException)
			{
				returnInt = -1;
			}
			return returnInt;
		}
		//Blob to file saver
		private static async Task<int> DownloadFileFromBlobAsync(string input)
		{
			int rCode = 0;
			JObject indata = JObject.Parse(input);
			string storageLocation = (string)indata["storageLocation"];
			string fileName = (string)indata["fileName"];
			string path = (string)indata["case-path"];
			try
			{
				await DownloadFileFromContainerGeneral(path, storageLocation, fileName);
				
				rCode = 0;

			}
			catch (AggregateException aggEx)
			{
				Environment.ExitCode = -1;
				rCode = -1;
			}
			return rCode;

		}
		//General blob from file setter
		private static async Task UploadFileToContainerGeneral(string filePath, string storageLocation, TextWriterTraceListener debugFile)
		{
			string blobName = Path.GetFileName(filePath);

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			CloudBlobContainer containerBlob = null;
			try
			{
				// If the URI is malformed, containerBlob stays null and the next call throws a
				// NullReferenceException. That is not a StorageException, so it passes out of this
				// method.
				containerBlob = new CloudBlobContainer(new Uri(storageLocation));
			}
			catch (Exception e)
			{

			}
			try
			{
				await containerBlob.GetBlockBlobReference(blobName).UploadFromFileAsync(filePath);
			}



			catch (StorageException ex)
			{
				Console.Error.WriteLine(ex.ToString());
				Environment.ExitCode = -1;
			}


		}
		//File blob wrapper
		public static int UploadFileToBlob(string input)
		{
			int returnInt = 0;
			try
			{
				Task<int> task = UploadFileToBlobAsync(input);
				task.Wait();
				returnInt = task.Result;
			}
			catch (AggregateException aggEx)
			{
				returnInt = -1;
			}
			return returnInt;
		}

		//Blob setter from file
		private static async Task<int> UploadFileToBlobAsync(string input)
		{
			TextWriterTraceListener debugFile = null; 
			int rCode = 0;
			JObject indata = JObject.Parse(input);
			string storageLocation = (string)indata["storageLocation"];
			string filePath = (string)indata["case-path"];
			try
			{
				await UploadFileToContainerGeneral(filePath, storageLocation, debugFile);
				rCode = 0;

			}
			catch (AggregateException aggEx)
			{
				Environment.ExitCode = -1;
				rCode = -1;
			}
			return rCode;

		}

		//Download azure blob from save data
		public static string DownloadAzureBlob(string input)
		{
			TextWriterTraceListener debugFile = null; 
			string returnValue = "";
			JObject indata = JObject.Parse(input);
			string sasToken = (string)indata["sasToken"];
			string taskId = (string)indata["taskId"];
			int runType = (int)indata["runType"];
			string storageLocation = (string)indata["storageLocation"];
			string directory = (string)indata["directory"];
			string fileName = (string)indata["fileName"];
			try
			{


				Task<string> task = DownloadAzureBlobsAsync(fileName, storageLocation, sasToken, taskId, directory, runType);


				task.Wait();
				returnValue = task.Result;

			}
			catch (AggregateException aggEx)
			{
				Console.Error.WriteLine();
				Console.Error.WriteLine(@"One or more exceptions occurred." + aggEx.ToString());
				Console.Error.WriteLine();
				Environment.ExitCode = -1;
			}
			finally
			{
			}
			return returnValue;
		}

		//Download blob async
		private static async Task<string> DownloadAzureBlobsAsync(string fileName, string storageLocation, string sasToken, string taskId, string directory, int runType)
		{
			TextWriterTraceListener debugFile = null; 
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var containerBlob = new CloudBlobContainer(new Uri(storageLocation + sasToken));
			string blobName = taskId + "/output/" + fileName;

			var blobData = containerBlob.GetBlockBlobReference(blobName);
			string output = Path.Combine(directory, fileName);

			await blobData.DownloadToFileAsync(output, FileMode.Create);


			return @"{""return-code"" : 1}";
		}


		//Poll selected azure batch job - translation to the HAgel API python code sample
		public static string PollAzureBatch(string jobId)
		{
			TextWriterTraceListener debugFile = null; 
			string returnValue = "";
			try
			{

				Task<string> task = PollAzureBatchAsync(jobId);
				task.Wait();
				returnValue = task.Result;

			}
			catch (AggregateException aggEx)
			{

				Console.Error.WriteLine(aggEx.ToString());
			}
			finally
			{
			}
			return returnValue;

		}

		//Poll selected azure batch job async
		private static async Task<string> PollAzureBatchAsync(string jobId)
		{

			var tasks = await HagelPollTasks(jobId);
			string total = ""; 

			// null means HTTP 410 Gone, and "Gone" is returned. Any other error gives an empty
			// list and so an empty string. Records are separated by "¤".
			if (tasks == null) {
				total = "Gone"; 
			}
			else { 
				foreach (var task in tasks) { 
					total += JsonConvert.SerializeObject(task) + "¤";
				}
			}

			
			return total;

		} 
		//Task polling
		private static async Task<List<HagelPollTasksResponseV1>> HagelPollTasks(string jobId)
		{
			TextWriterTraceListener debugFile = null; 
			using (HttpClient client = new HttpClient())
			{
				string requestUri = "/api/jobs/" + jobId + "/tasks";
				writeLog("HagelPollTasks"+ requestUri, debugFile);
				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 1, "");
				string responseBody = await response.Content.ReadAsStringAsync();
				List<HagelPollTasksResponseV1> output = JsonConvert.DeserializeObject<List<HagelPollTasksResponseV1>>(responseBody);
				if (response.StatusCode == System.Net.HttpStatusCode.OK) {
					return output;
				}
				else if (response.StatusCode == System.Net.HttpStatusCode.Gone) {
					return null;
				}
				else {
					return new List<HagelPollTasksResponseV1>();
                }


			}
		}
		
        //Terminate the current task
		public static string HagelTerminateTask(string jobId, string taskId)
		{
			string returnValue = @"{returnValue : -1, errorMessage. 'initial'}"; 
			try
			{


				Task<string> task = HagelTerminateTaskAsync(jobId, taskId);
				task.Wait();
				returnValue = task.Result;

			}
			catch (AggregateException)
			{

			}
			finally
			{
			}
			return returnValue;
		}

		//Terminate the task async
		private static async Task<string> HagelTerminateTaskAsync(string jobId, string taskId)
		{
			using (HttpClient client = new HttpClient())
			{
				string requestUri = "/api/jobs/" + jobId + "/tasks/" + taskId + "/terminate";

				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 2, "");
				string responseBody = await response.Content.ReadAsStringAsync();
				if (response.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return responseBody;
				}
				else
					return "";
			}
		}
        
		//Delete the task
		public static string HagelDeleteTask(string jobId, string taskId)
		{
			string returnValue = @"{returnValue : -1, errorMessage. 'initial'}";
			try
			{
				
				Task<string> task = HagelDeleteTaskAsync(jobId, taskId);
				task.Wait();
				returnValue = task.Result;

			}
			catch (AggregateException)
			{

			}
			finally
			{
			}
			return returnValue;
		}

		//Delete a task async
		private static async Task<string> HagelDeleteTaskAsync(string jobId, string taskId)
		{
			using (HttpClient client = new HttpClient())
			{
				string requestUri = "/api/jobs/" + jobId + "/tasks/" + taskId;

				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 3, "");
				string responseBody = await response.Content.ReadAsStringAsync();
				if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
				{
					return responseBody;
				}
				else
					return "";
			}
		}


		//Terminate a job
		public static string HagelTerminateJob(string jobId)
		{
			string returnValue = @"{returnValue : -1, errorMessage. 'initial'}";
			try
			{


				Task<string> task = HagelTerminateJobAsync(jobId);
				task.Wait();
				returnValue = task.Result;

			}
			catch (AggregateException)
			{

			}
			finally
			{
			}
			return returnValue;
		}

		//Terminate the job async
		private static async Task<string> HagelTerminateJobAsync(string jobId)
		{
			using (HttpClient client = new HttpClient())
			{
				string requestUri = "/api/jobs/" + jobId + "/terminate";

				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 2, "");
				string responseBody = await response.Content.ReadAsStringAsync();
				if (response.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return responseBody;
				}
				else
					return "";
			}
		}


		//Delete the selected job
		public static string HagelDeleteJob(string jobId)
		{
			string returnValue = @"{returnValue : -1, errorMessage. 'initial'}";
			try
			{


				Task<string> task = HagelDeleteJobAsync(jobId);
				task.Wait();
				returnValue = task.Result;

			}
			catch (AggregateException)
			{

			}
			finally
			{
			}
			return returnValue;
		}

		//Delete the selected job async
		private static async Task<string> HagelDeleteJobAsync(string jobId)
		{
			using (HttpClient client = new HttpClient())
			{
				string requestUri = "/api/jobs/" + jobId;

				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 3, "");
				string responseBody = await response.Content.ReadAsStringAsync();
				// A 404 also counts as success, so deleting a job that is already gone is not
				// treated as an error.
				if (response.StatusCode == System.Net.HttpStatusCode.Accepted || response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NotFound)
				{
					return responseBody;
				}
				else
					return "";
			}
		}

		//That is for debugging the php connection
		private static IConnection getConnection()
		{
			// Opens the connection lazily on natsUrl when connectNATS has not been called first.
			if (connection == null)
				connection = connectionFactory.CreateConnection(natsUrl);
			return connection;
		}



		//A rewriter of headers as Json
		private static string HeadersToJson(MsgHeader header)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("{");
			foreach (string key in header.Keys)
			{
				sb.AppendFormat(@"""{0}"":""{1}"",", key, header[key]);
			}
			sb.Append("}");
			// Removes the trailing comma left by the last key. With no keys the result is "{}".
			// Header values are not escaped, so a quote inside a value ends up in the JSON
			// unchanged.
			return sb.ToString().Replace(",}", "}");
		}

		//A serializer of messages to be transmitted
		private static byte[] MessageToByteArray(Msg msg)
		{
			MemoryStream ms = new MemoryStream();
			StringBuilder sb = new StringBuilder();

			// The subject holds one byte per char (see publishNATS), so each char is cast back to
			// a byte and the bytes are decoded as UTF-8.
			byte[] bytes = msg.Subject.Select(b => (byte)b).ToArray();
			string topic = Encoding.UTF8.GetString(bytes);

			// Output frame: "topic;reply;headersJson;dataLength;" followed by the raw payload
			// bytes. A missing reply or missing headers gives an empty field, and the length lets
			// a reader find where the payload ends.
			sb.AppendFormat("{0};{1};{2};{3};", topic, msg.Reply != null ? msg.Reply : "", msg.HasHeaders ? HeadersToJson(msg.Header) : "", msg.Data.Length);

			byte[] metaBytes = Encoding.UTF8.GetBytes(sb.ToString());
			ms.Write(metaBytes, 0, metaBytes.Length);

			for (int i = 0, len = msg.Data.Length; i < len; i++)
			{
				ms.WriteByte(msg.Data[i]);
			}

			return ms.ToArray();
		}

		//Connect NATS - there will be quite many outdated parts here 

		public static int connectNATS(string _natsUrl)
		{
			try
			{

				// Only one connection is kept. Passing a different URL drains and replaces it, and
				// all queued messages and subscriptions are dropped, so topics are subscribed anew.
				if (connection == null)
					connection = connectionFactory.CreateConnection(_natsUrl);
				else if (connection.ConnectedUrl != _natsUrl)
				{
					connection.Drain();
					connection.Dispose();
					connection = connectionFactory.CreateConnection(_natsUrl);
					if (messages != null)
						lock (messages)
						{
							messages.Clear();
						}
					lock (subscriptions) { subscriptions.Clear(); }
				}
			}
			catch (Exception ex)
			{
				return 1;
			}
			return 0;
		}

		public static int publishNATS(string topic, string payload)
		{
			try
			{
				// Each UTF-8 byte of the topic becomes one char, so the subject the NATS client
				// sends carries the UTF-8 bytes unchanged. MessageToByteArray reverses this for
				// incoming subjects.
				var subject = new string(Encoding.UTF8.GetBytes(topic).Select(b => (char)b).ToArray());
				getConnection().Publish(subject, Encoding.UTF8.GetBytes(payload));
				
			}
			catch (Exception ex)
			{
				return 1;
			}
			return 0;
		} 


		//Publish a data message in SENML format
		public static int publishSENMLNATS(string topic, string[] vars, string[] units, double[] dataV, double[] oldDataV)
		{

			// With one record per message, each changed variable is published on its own subject
			// "topic.var". The false branch would send all changed values as a single SenML
			// message on the topic itself.
			bool oneRecordPerMessage = true;
			List<SENMLRecord> records = new List<SENMLRecord>(vars.Length);
			for (int i = 0; i < vars.Length; i++)
			{
				// Only values that differ from oldDataV are published. The arrays must be at least
				// as long as vars, or indexing throws; there is no catch in this method.
				if (dataV[i] != oldDataV[i])
				{

					SENMLRecord rec = new SENMLRecord();
					rec.bn = topic + ":";
					rec.n = vars[i];
					// An empty unit string is left out, and the converter does not write a null
					// unit.
					if (units[i].Length > 0)
						rec.u = units[i];
					rec.v = dataV[i];

					records.Add(rec);

					if (oneRecordPerMessage)
					{
						var jsonString = JsonConvert.SerializeObject(records, Formatting.None, new SENMLRecordListConverter());

						getConnection().Publish((topic + "." + vars[i]).Trim(), Encoding.UTF8.GetBytes(jsonString));
						records.Clear();

					}
                    
				}
			}
			if (!oneRecordPerMessage)
			{
				SENMLMessage message = new SENMLMessage() { e = records };
				var jsonAllString = JsonConvert.SerializeObject(message, Formatting.None, new SENMLMessageConverter());


				getConnection().Publish(topic, Encoding.UTF8.GetBytes(jsonAllString));
			}
            

			return 0;

		}


		//Save local files from blobs
		public static int receiveFile(string localOutputFile, string savePath, string storageLocation)
		{
			int result = 0;
			TextWriterTraceListener debugFile = null; 
			string blobName = Path.GetFileName(savePath);

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			CloudBlobContainer containerBlob = null;
			try
			{
				containerBlob = new CloudBlobContainer(new Uri(storageLocation));
			}
			catch (Exception e)
			{
				result = -1;
			}
			try
			{

				// The same applies here: a null container throws a NullReferenceException, which
				// escapes this method.
				var blob = containerBlob.GetBlockBlobReference(blobName);
				var task = Task.Run(() => blob.DownloadToFileAsync(localOutputFile, System.IO.FileMode.Create));
				task.Wait();
			}



			catch (AggregateException se) when (se.InnerException is StorageException)
			{
				result = -1;
			}

			return result;


		}
		//Save local files from strings
        
		public static int receiveBlob(string localOutputFile, string base64string, bool create)
		{
			int returnValue = 0;
			try
			{

				if (create) 
				System.IO.Directory.CreateDirectory(Path.GetDirectoryName(localOutputFile));
				
				// create truncates the file and makes its directory; otherwise each call appends
				// one decoded base64 piece.
				using (var stream = create ? new FileStream(localOutputFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None) :
					new FileStream(localOutputFile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.None))
				{
					using (var writer = new BinaryWriter(stream))
					{
						writer.Write(Convert.FromBase64String(base64string));
					}
				}
			}
			catch (Exception e)
			{
				returnValue = -1;
			}
			return returnValue;
		}
        

		//Transfer a file to a blob
		public static int transferFileNATS(string topic, string savePath, string storageLocation)
		{
			int result = 0;
			TextWriterTraceListener debugFile = null; 
			string blobName = Path.GetFileName(savePath);

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			CloudBlobContainer containerBlob = null;
			try
			{
				containerBlob = new CloudBlobContainer(new Uri(storageLocation));
			}
			catch (Exception e)
			{
				result = -1;
			}
			try
			{

				var blob = containerBlob.GetBlockBlobReference(blobName);
				var task = Task.Run(() => blob.UploadFromFileAsync(savePath));
				task.Wait();
				Dictionary<string, string> header = new Dictionary<string, string>();
				header.Add("filetransfer", blobName);
				// The payload is the container location, and the "filetransfer" header names the
				// blob, so the receiver can fetch it with receiveFile.
				publishNATSMessage(topic, Encoding.UTF8.GetBytes(storageLocation), header);
				result = 0;
			}



			catch (AggregateException se) when (se.InnerException is StorageException)
			{
				result = -1;
			}

			return result;


		}

		public static int publishFileNATS(string topic, string filePath)
		{
			try
			{
				using (var downloadFileStream = new FileStream(filePath, System.IO.FileMode.Open))
				{
					MsgHeader meta = new MsgHeader();
					meta.Add("extension", System.IO.Path.GetExtension(filePath));
					meta.Add("filename", System.IO.Path.GetFileName(filePath));
					meta.Add("encoding", "base64");
					meta.Add("size", downloadFileStream.Length.ToString());
					meta.Add("chunk", "1");

					// Chunks are half the connection's maximum payload because base64 grows data
					// by about a third, so an encoded chunk still fits in one message.
					long MAX_PAYLOAD_FILE = getConnection().MaxPayload / 2;
					long fileBytesLength = downloadFileStream.Length;
					// The "chunks" header is size / chunkSize rounded up: 200 bytes at 100 per
					// chunk announces and publishes 2 chunks, 250 bytes 3.
					meta.Add("chunks", ((fileBytesLength + MAX_PAYLOAD_FILE - 1) / MAX_PAYLOAD_FILE).ToString());

					// chunkLength is capped at the file length so a small file is sent in a single
					// buffer. A zero-length file gives chunkLength 0 and the division in the loop
					// throws, which the catch turns into 1.
					long chunkLength = Math.Min(MAX_PAYLOAD_FILE, fileBytesLength);
					byte[] buffer = new byte[chunkLength];
					long chunkIndex = 0;
					// Loop bounds: i runs 0..size/chunkLength, and chunkIndex counts bytes read so
					// far and stops the loop once the whole file is consumed. Example: a 250-byte
					// file with a 100-byte chunk publishes chunks 1, 2 and 3 of 100, 100 and 50
					// bytes.
					for (long i = 0; i <= fileBytesLength / chunkLength && chunkIndex < fileBytesLength; i++)
					{
						meta.Set("chunk", (1 + i).ToString());

						// The last, short chunk gets a buffer of exactly the remaining size, so
						// base64 encodes no stale bytes left over from the previous chunk.
						if (chunkIndex + chunkLength > fileBytesLength)
						{
							buffer = new byte[fileBytesLength - chunkIndex];
						}

						// The read count goes into chunkIndex, so a short read from Read still
						// moves the stop condition forward by what was really read.
						chunkIndex += downloadFileStream.Read(buffer, 0,
							(int)Math.Min(chunkLength, fileBytesLength - chunkLength * i));

						// The same header object is reused for every chunk; only "chunk" is
						// changed with Set before each publish.
						getConnection().Publish(new Msg(topic, meta, Encoding.UTF8.GetBytes(Convert.ToBase64String(buffer))));
						// Flushing after each chunk pushes it out before the next buffer is
						// filled, so chunks leave in order and large files are not held back in
						// the client buffer.
						getConnection().FlushBuffer();
					}

				}

			}
			catch (Exception ex)
			{
				return 1;
			}
			return 0;
		}


		public static int publishNATSMessage(string topic, byte[] payload, Dictionary<string, string> header)
		{
			try
			{
				MsgHeader meta = new MsgHeader();
				foreach (string key in header.Keys)
				{
					meta.Set(key, header[key]);
				}
				getConnection().Publish(new Msg(topic, meta, payload));

			}
			catch (Exception ex)
			{
				return 1;
			}
			return 0;
		}

		public static byte[] requestNATS(string topic, string payload, int timeout)
		{
			try
			{
				var subject = new string(Encoding.UTF8.GetBytes(topic).Select(b => (char)b).ToArray());
				Msg msg = getConnection().Request(subject, Encoding.UTF8.GetBytes(payload), timeout);
				return MessageToByteArray(msg);
			}
			catch (NATS.Client.NATSTimeoutException ex)
			{
				return Array.Empty<byte>();
			}
			catch (Exception ex)
			{
			}
			return Array.Empty<byte>();
		}

		public static int subscribeNATS(string topic)
		{
			try
			{
				// The queue is added before the subscription starts, so the handler always finds a
				// queue for messages that arrive at once. Subscribing to a topic twice does
				// nothing more.
				lock (subscriptions)
				{
					IAsyncSubscription subscription;
					if (!subscriptions.TryGetValue(topic, out subscription))
					{
						lock (messages)
						{ messages.Add(topic, new Queue<Msg>()); }
						subscription = getConnection().SubscribeAsync(topic);
						subscriptions.Add(topic, subscription);
						subscription.MessageHandler += messageHandler;
						subscription.Start();
					}
				}
			}
			catch (Exception e)
			{
				return 1;
			}
			return 0;
		}

		public static int unsubscribeNATS(string topic)
		{
			try
			{
				IAsyncSubscription subscription;
				// The lookup is done outside the lock; only the removals are locked.
				if (subscriptions.TryGetValue(topic, out subscription))
				{
					subscription.Unsubscribe();
					lock (subscriptions) { subscriptions.Remove(topic); }
					lock (messages) { messages.Remove(topic); }

				}
			}
			catch (Exception ex)
			{
				return 1;
			}
			return 0;
		}
		public static double[] getNewSolverMessagesNATS(string topicString, string[] vars, double[] dta)
		{
			// Starts from the values passed in, so variables with no new message keep their old
			// value.
			double[] data = new double[vars.Length];
			for (int i = 0; i < vars.Length; i++)
				data[i] = dta[i];

			if (messages != null)
				lock (messages)
				{
					Queue<Msg> q;
					if (messages.TryGetValue(topicString, out q))
					{
						var all_messages = q.ToList();
						q.Clear();
						foreach (var msg in all_messages)
						{
							var records = JsonConvert.DeserializeObject<List<SENMLRecord>>(Encoding.UTF8.GetString(msg.Data));
							bool gotOne = false;
							for (int i = 0; i < vars.Length; i++)
							{
								// Only the first record of each message is read. Messages are
								// applied in arrival order, so the latest value for a variable
								// wins. A boolean becomes 1.0 or 0.0.
								if (records[0].n == vars[i])
								{
									if (records[0].v != null || records[0].vb != null)
									{
										data[i] = records[0].v != null ? records[0].v.Value : ((bool)records[0].vb == true ? 1.0 : 0.0);
										gotOne = true;
										break;
									}
								}
							}
						}
					}
				}
			return data;
		}


		//Get new NATS messages
		public static List<byte[]> getNewMessagesNATS()
		{
			try
			{
				int length = 0;
				// The total count lets the result list be sized once; all queues are emptied under
				// the same lock, so no message is read twice.
				lock (messages)
				{
					foreach (Queue<Msg> q in messages.Values)
					{
						length += q.Count;
					}

					List<byte[]> all_messages = new List<byte[]>(length);
					foreach (Queue<Msg> q in messages.Values)
					{
						q.ToList().ForEach(mess => all_messages.Add(MessageToByteArray(mess)));
						q.Clear();
					}
					return all_messages;
				}
			}
			catch (Exception ex)
			{
			}
			return new List<byte[]>();
		}

        
		//Hagel list files
		public static List<string> HagelListFilesFromTaskInDirectory(string jobId, string taskId, string path)
		{
			List<string> returnValue = new List<string>(); 
			try
			{


				Task<List<HagelListFilesFromTaskResponseV1>> task = HagelListFilesFromTaskInDirectoryAsync(jobId, taskId, path);
				task.Wait();
				var result = task.Result ?? new List<HagelListFilesFromTaskResponseV1>(); 
				foreach (var r in result) {
					// Backslashes are doubled and directories end with an escaped separator, so
					// the names can be placed inside quoted strings for the caller.
					if (r.isDirectory)
						returnValue.Add(r.name.Replace("\\", "\\\\") + "\\\\"); 
					else
						returnValue.Add(r.name.Replace("\\", "\\\\"));
				}

			}
			catch (AggregateException aggEx)
			{
				
			}
			return returnValue; 
		}

		private static async Task<List<HagelListFilesFromTaskResponseV1>> HagelListFilesFromTaskInDirectoryAsync(string jobId, string taskId, string path)
		{
			string requestUri = "/api/jobs/" + jobId + "/tasks/" + taskId + "/files";
			
			requestUri = requestUri + "?path=" + WebUtility.UrlEncode(path); 
			
			TextWriterTraceListener debugFile = null; 
			using (HttpClient client = new HttpClient())
			{
				writeLog("HagelListFilesFromTaskInDirectoryAsync " + requestUri, debugFile);
				HttpResponseMessage response = await HagelHttpCall(client, requestUri, 1, "");
				string responseBody = await response.Content.ReadAsStringAsync();
				List<HagelListFilesFromTaskResponseV1> output = JsonConvert.DeserializeObject<List<HagelListFilesFromTaskResponseV1>>(responseBody);
				if (response.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return output;
				}
				else if (response.StatusCode == System.Net.HttpStatusCode.Gone)
				{
					return null;
				}
				else
				{
					return new List<HagelListFilesFromTaskResponseV1>();
				}


			}

		}
		
		public static string HagelGetFileFromTask(string jobId, string taskId, string path, string targetPath)
		{
			try
			{
				Task<string> task = HagelGetFileFromTaskAsync(jobId, taskId, path, targetPath);
				task.Wait();
				return task.Result;

			}
			catch (Exception ex)
			{
				return "";
			}
			
		}

		public static async Task<string> HagelGetFileFromTaskAsync(string jobId, string taskId, string path, string targetPath)
		{
			string requestUri = "/api/jobs/" + jobId + "/tasks/" + taskId + "/files";
			requestUri = requestUri + "?path=" + WebUtility.UrlEncode(path);
			
			TextWriterTraceListener debugFile = null; 
			using (HttpClient client = new HttpClient())
			{
				writeLog("HagelGetFileFromTaskAsync" + requestUri, debugFile);
				using (HttpResponseMessage response = await HagelHttpCall(client, requestUri, 5, ""))
				{

					if (response.StatusCode == System.Net.HttpStatusCode.OK)
					{

						using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
						using (Stream streamToWriteTo = File.Open(targetPath, FileMode.Create))
						{
							await streamToReadFrom.CopyToAsync(streamToWriteTo);
							return targetPath;
						}

					}
					else if (response.StatusCode == System.Net.HttpStatusCode.Gone)
					{
						return "gone";
					}
					else
					{
						return ((int)response.StatusCode).ToString();
					}
				}


			}
		}


		public static string GetAccessToken() {
			try { 
				var request = GetAccessTokenAsync();
        		request.Wait();
        		return request.Result; 
			}
			catch (Exception ex) {
				return ""; 
			}
		}

		public static string GetAADAccessToken(string tenantId, string clientId) { 
			try { 
				var request = GetAADAccessTokenAsync(tenantId, clientId);
				request.Wait();
				return request.Result; 
			}
			catch (Exception ex) {
				return ""; 
			}
		}



		public static string AuthenticateAAD()
		{
			try
			{
				var request = AuthenticateAsync();
				// It waits at most 5 seconds and returns "OK" even if sign-in has not finished.
				request.Wait(5000, CancellationToken.None);
				return "OK"; 
			}
			catch (Exception ex)
			{
				return "";
			}
		}

		public static string ClearAccessToken()
		{
			try
			{
				var request = ClearTokenAsync();
				request.Wait();
				return "OK";
			}
			catch (Exception ex)
			{
				return "";
			}
		}


		//The AAD-application ID
		static readonly string AuthNClientId = "<CLIENT_ID>";

		// This is the authority string you'll use to create the public client application.
		static readonly string Authority = "https://login.vendor.example/realms/VENDOR";
		
		static readonly string GetLicencesUri = "https://login.vendor.example/realms/VENDOR/api-provider/availableLicences";
		static readonly string CheckoutUri = "https://login.vendor.example/realms/VENDOR/api-provider/checkout";
		static readonly string FeatureUri = "https://login.vendor.example/realms/VENDOR/api-provider/featureList";
		static readonly string RedirectUri = "https://127.0.0.1";
		static readonly string[] Scopes = { "openid", "checked_out", "profile", "offline_access" };
		//A call to get an oauth2 token
		
		private static IPublicClientApplication CreatePublicClientApplication() {
			
			// One public client application is kept for the process, so the token cache and
			// signed-in accounts are shared by all licence calls.
			if (publicClientApplication != null)
            {
                return publicClientApplication;
            }
			try { 
				publicClientApplication = PublicClientApplicationBuilder.Create(AuthNClientId)
                .WithExperimentalFeatures(true)
                .WithOidcAuthority(Authority)
                .WithRedirectUri(RedirectUri)
                .WithWindowsEmbeddedBrowserSupport()
                .Build();
                  
            return publicClientApplication;
			}
			catch (Exception ex) {
				return null; 
			}


		}
		
		public static async Task<int> AuthenticateAsync()
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var app = CreatePublicClientApplication();
			var accounts = await app.GetAccountsAsync();


			AuthenticationResult result;
			try
			{
				// Signing in tries the cached account first and opens the interactive window only
				// when MSAL asks for UI.
				result = await app.AcquireTokenSilent(Scopes, accounts.FirstOrDefault())
							  .ExecuteAsync();
			}
			catch (MsalUiRequiredException ex)
			{
				try
				{
					result = await app.AcquireTokenInteractive(Scopes)
									  .ExecuteAsync();

				}
				catch (Exception ex2)
				{
					return -1;
				}
			}

			return 0;
		}


		public static Dictionary<string, string> GetFeatureMapping()
        {
            Dictionary<string, string> featureMapping = new Dictionary<string, string>();
            
			using (HttpClient httpClient = new HttpClient())
			{
				HttpResponseMessage response = httpClient.GetAsync(FeatureUri).GetAwaiter().GetResult();
				if (response.IsSuccessStatusCode)
				{
					Response resultObj = JsonConvert.DeserializeObject<Response>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
					if (resultObj.Status == "success") {
						featureMapping = resultObj.Data;
					}
				}
				else
				{
					// The failure is logged to a temp file and then thrown, so Checkout returns
					// -1.
					var log = new TextWriterTraceListener(System.IO.Path.GetTempPath() + "azurebatchlog_GetFeatureMapping.txt", "Debug");
					log.WriteLine(string.Format("Request failed with status code {0}", response.StatusCode));
					log.Flush();
					throw new HttpRequestException(string.Format("Request failed with status code {0}", response.StatusCode));
				}
			}
            return featureMapping;
        }
		
		
		public static async Task<int> ClearTokenAsync()
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var app = CreatePublicClientApplication();
			var accounts = await app.GetAccountsAsync();

			foreach (var acc in accounts) { 
				await app.RemoveAsync(acc); 
			}
 
			return 0;
		}


		private static async Task<int> CheckoutAsync(int feature, int licenceType) {
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var app = CreatePublicClientApplication();
            var accounts = await app.GetAccountsAsync();
			
            AuthenticationResult result;
            
			try
			{
                result = await app.AcquireTokenSilent(Scopes, accounts.FirstOrDefault())
                              .ExecuteAsync();
            }
            catch (MsalUiRequiredException ex)
            {
                try
                {
                    result = await app.AcquireTokenInteractive(Scopes)
                                      .ExecuteAsync();
                
				}
                catch (Exception ex2)
                {
                    return -1;
                }
            }
			
			// The feature mapping values have the form "feature-licenceType"; the key of the first
			// match is the feature name sent to checkout. With no match the name is null.
			string featureName = GetFeatureMapping().FirstOrDefault(x => x.Value == (feature.ToString() + "-" + licenceType.ToString())).Key;
			using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "feature", featureName }
                });
                HttpResponseMessage response = await httpClient.PostAsync(CheckoutUri, content);
                if (response.IsSuccessStatusCode)
                {
                    var resultObj = JsonConvert.DeserializeObject<Response>(await response.Content.ReadAsStringAsync());
                    if (resultObj.Status == "success")
                    {
                    }
                }
                else
                {
					string msg = await response.Content.ReadAsStringAsync();
					throw new HttpRequestException(string.Format("Request failed with status code {0}", response.StatusCode));
                }
            }
			
			return 0;
		}


		private static async Task<int> LmsGetAvailableLicensesAsync(List<int> licences, int listLength) {
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var app = CreatePublicClientApplication();
            var accounts = await app.GetAccountsAsync();
			
            AuthenticationResult result;
            
			try
			{
                result = await app.AcquireTokenSilent(Scopes, accounts.FirstOrDefault())
                              .ExecuteAsync();
            }
            catch (MsalUiRequiredException ex)
            {
                result = await app.AcquireTokenInteractive(Scopes)
                                      .ExecuteAsync();
            }
			
			using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
                HttpResponseMessage response = await httpClient.GetAsync(GetLicencesUri);
                if (response.IsSuccessStatusCode)
                {
                    var resultObj = JsonConvert.DeserializeObject<Response>(await response.Content.ReadAsStringAsync());
                    if (resultObj.Status == "success")
                    {
						// If the server lists more licences than listLength, only the count is
						// returned and the list is left unfilled.
						if (resultObj.Data.Count > listLength) {
							return resultObj.Data.Count;
						}
						var fmap = GetFeatureMapping();
						foreach (KeyValuePair<string, string> licence in resultObj.Data) {
							// Each licence value is split as "featureKey,a,b". The mapped feature
							// number is added only when the key is known, so an entry adds 3 or 2
							// numbers. A final -1 marks the end of the list.
							string[] arr = licence.Value.Split(',');
							if (fmap.TryGetValue(arr[0], out string featurestr)){
								string featurestr1 = featurestr.Split('-')[0];
								licences.Add(Int32.Parse(featurestr1)); 
							}
							licences.Add(Int32.Parse(arr[1]));
							licences.Add(Int32.Parse(arr[2]));
                        }
						licences.Add(Int32.Parse("-1"));
                    }
                }
                else
                {
					string msg = await response.Content.ReadAsStringAsync();
					throw new HttpRequestException(string.Format("Request failed with status code {0}", response.StatusCode));
                }
            }
			
			return 0;
		}
		
		
		
			
        public static int Authenticate()
		{
			try
			{
				var authTask = AuthenticateAsync().GetAwaiter();
				return authTask.GetResult();
			}
			catch (Exception ex)
			{
				return -1;
			}
		}
		
		
		public static int ClearToken()
		{
			try
			{
				var authTask = ClearTokenAsync().GetAwaiter();
				return authTask.GetResult();
			}
			catch (Exception ex)
			{
				return -1;
			}
		}
		
		public static int Checkout(int feature, int licenceType) {
			try {
				var authTask = CheckoutAsync(feature, licenceType).GetAwaiter();
				return authTask.GetResult();
			}
			catch (Exception ex) { 
				return -1; 
			}
		}

		public static int LmsGetAvailableLicenses(ref List<int> licences, int listLength) {
			try {
				var authTask = LmsGetAvailableLicensesAsync(licences, listLength).GetAwaiter();
				return authTask.GetResult();
			}
			catch (Exception ex) { 
				return -1; 
			}
		}
		
	
		public static async Task<string> GetAccessTokenAsync() {
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;	
			var app = CreatePublicClientApplication();
			var accounts = await app.GetAccountsAsync();

			AuthenticationResult result=null;
			if (result == null)
			{
				try
				{
					result = await app.AcquireTokenSilent(Scopes, accounts.FirstOrDefault())
							  .ExecuteAsync();
				}
				catch (MsalUiRequiredException ex)
				{
					// A client exception also falls back to interactive sign-in. A service
					// exception returns its message in place of a token.
					result = await app.AcquireTokenInteractive(Scopes)
									  .ExecuteAsync(CancellationToken.None);
				}
				catch (MsalServiceException ex)
				{
					return ex.Message;
				}
				catch (MsalClientException ex)
				{
					result = await app.AcquireTokenInteractive(Scopes)
									  .ExecuteAsync(CancellationToken.None);
				};
			}
			return result != null ? result.AccessToken : "";
		}

	public static async Task<string> GetAADAccessTokenAsync(string tenantId, string clientId) {

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var tenant = "https://login.microsoftonline.com/"+tenantId;
			var scopes = new string[] { "user.read" };
			var app = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(tenant, true)
            .WithDefaultRedirectUri()
            .Build();
            var accounts = await app.GetAccountsAsync();
			AuthenticationResult result=null;
            if (result == null)
            {
				// A cached account is tried silently. With no account, Windows integrated sign-in
				// is tried first, then interactive.
				if(accounts.Any())
                {
                	var firstAccount = accounts.FirstOrDefault();
                	result = await app.AcquireTokenSilent(scopes, firstAccount)
                              .ExecuteAsync();
                }else{
			try
                {
                	result = await app.AcquireTokenByIntegratedWindowsAuth(scopes)
                                      .ExecuteAsync(CancellationToken.None);
                }
                catch (MsalUiRequiredException ex)
                {
                	result = await app.AcquireTokenInteractive(scopes)
                                      .ExecuteAsync(CancellationToken.None);
                }
		catch (MsalServiceException ex)
                {
                    return ex.Message;
                }
                catch (MsalClientException ex)
                {

					result = await app.AcquireTokenInteractive(scopes)
                                      .ExecuteAsync(CancellationToken.None);
                };
				}
                
            }

        return result != null ? result.AccessToken: "";

	}
		
	private class TaskCreation
		{
			[JsonProperty(PropertyName = "odata.metadata")]
			public string odata_metadata { get; set; }
			public string id { get; set; }
			public string commandLine { get; set; }
			public List<ResourceFileMine> resourceFiles { get; set; }
			public bool runElevated { get; set; }
		}

		private class ResourceFileMine2020
		{
			public string storageContainerUrl { get; set; }
			public string filePath { get; set; }

		}
		private class ResourceFileMine
		{
			public string blobSource { get; set; }
			public string filePath { get; set; }
		}
		private class HagelTaskCreateV12020
		{
			public string commandLine { get; set; }
			public List<ResourceFileMine2020> resourceFiles { get; set; }

		}
		private class HagelTaskCreateV1
		{
			public string commandLine { get; set; }
			public List<ResourceFileMine> resourceFiles { get; set; }
			public bool runElevated { get; set; }

		}
		private class HagelTaskCreateResponseV1
		{
			public string taskId { get; set; }
			public string taskPost { get; set; }

		}

		private class HagelInputFilesV1
		{
			public string case_path { get; set; }
			public string case_name { get; set; }
		}

		private class HagelContainerDeleteResponseV1
		{
			public string result { get; set; }
            
		}

		private class HagelContainerCreateResponseV1
		{
			public string containerUrl { get; set; }
			public string sasToken { get; set; }
		}

		private class HagelContainerCreateV1
		{
			public string name { get; set; }
		}

		private class HagelJobCreateResponseV1
		{
			public string id { get; set; }
			public string storageLocation { get; set; }
			public string sasToken { get; set; }
		}
		private class HagelJobCreateV1
		{
			public string sessionId { get; set; }
			public string poolId { get; set; }
			public string simulationId { get; set; }

		}
		private class InputFilePathsTasks
		{
			public string filePath { get; set; } //Simulation file
			public string climPath { get; set; } //Climate file
			public string caseName { get; set; }
			public string taskId { get; set; }
		}


		private class HagelTaskStatisticsV1
		{
			public string id { get; set; }
			public string exitCode { get; set; }
			public string error { get; set; }

		}
		private class HagelPollTasksResponseV1
		{
			public string id { get; set; }
			public string state { get; set; }
			public HagelTaskStatisticsV1 stat { get; set; }
			public double cpuTime { get; set; }
			public string exitCode { get; set; }
			public string error { get; set; }
		}

		private class HagelFilePropertiesV1
		{
			public string contentLength { get; set; }
			public string contentType { get; set; }
			public string lastModified { get; set; }
		}

		private class HagelListFilesFromTaskResponseV1
		{
			public bool isDirectory { get; set; }
			public string name { get; set; }
			public string url { get; set; }
			public HagelFilePropertiesV1 properties { get; set; }
		}

		///ECM handling classes. There should possibly be a separate file for these 
		///
		private class ECMStartSimulationResponseV1
		{
			public string sim_id { get; set; }

		}
		private class ECMStartSimulationRequestV1
		{
			public string session_id { get; set; }
			public string job_id { get; set; }
			public string task_id { get; set; }
			public string info { get; set; }

		}

		private class ECMEndSimulationRequestV1
		{
			public string session_id { get; set; }
			public string sim_id { get; set; }

			public string reason { get; set; }
			public double user_time { get; set; }
			public double kernel_time { get; set; }

		}

		//NATS-SENML message
		public class SENMLRecord
		{
			/// <summary>
			/// Default values are left out, so unset nullable fields are not written.
			/// </summary>
			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "bn")]
			public string bn { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "bt")]
			public double? bt { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "bu")]
			public string bu { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "bv")]
			public double? bv { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "bs")]
			public double? bs { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "bver")]
			public int bver { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "n")]
			public string n { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "t")]
			public double? t { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "ut")]
			public double? ut { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "u")]
			public string u { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "v")]
			public double? v { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "s")]
			public double? s { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "vs")]
			public string vs { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "vb")]
			public bool? vb { get; set; }

			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, PropertyName = "vd")]
			public string vd { get; set; }
		}

		public class SENMLMessage
		{
			[JsonProperty(PropertyName = "e")]
			public IList<SENMLRecord> e { get; set; }
		}

		//Record serializers
		private class SENMLRecordConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				return (objectType == typeof(SENMLRecord));
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				var message = (SENMLRecord)value;
				JObject record = new JObject();
				if (message.n != null)
					record.Add("n", message.n);
				if (message.u != null && message.u.Length > 0)
					record.Add("u", message.u);
				if (message.v != null)
					record.Add("v", message.v);
				if (message.bn != null)
					record.Add("bn", message.bn);
				if (message.bu != null && message.bu.Length > 0)
					record.Add("bu", message.bu);
				if (message.bv != null)
					record.Add("bv", message.bv);
				if (message.bs != null)
					record.Add("bs", message.bs);
				// bver is always written, even when it is 0.
				record.Add("bver", message.bver);
				if (message.bt != null)
					record.Add("bt", message.bt);
				if (message.vb != null)
					record.Add("vb", message.vb);
				if (message.vs != null)
					record.Add("vs", message.vs);
				if (message.vd != null)
					record.Add("vd", message.vd);
				if (message.ut != null)
					record.Add("ut", message.ut);
				if (message.t != null)
					record.Add("t", message.t);
				record.WriteTo(writer);
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				// These converters only write; reading back uses the plain attribute mapping.
				throw new NotSupportedException();
			}
		}

		private class SENMLRecordListConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				return (objectType == typeof(List<SENMLRecord>));
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				var list = (List<SENMLRecord>)value;

				JArray records = new JArray();
				foreach (var w in list)
				{
					// Each record is serialized without SENMLRecordConverter, so its JsonProperty
					// attributes decide which fields appear.
					records.Add(JToken.Parse(JsonConvert.SerializeObject(w, Formatting.None)));
				}


				records.WriteTo(writer);
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}
		}

		private class SENMLMessageConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				return (objectType == typeof(SENMLMessage));
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				var list = ((SENMLMessage)value).e.ToList();

				JArray records = new JArray();
				foreach (var w in list)
				{
					records.Add(JToken.Parse(JsonConvert.SerializeObject(w, Formatting.None, new SENMLRecordConverter())));
				}
				JObject message = new JObject();
				message.Add("e", records);
				message.WriteTo(writer);
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}
		}

		private class Response
        {
            [JsonProperty("status")]
            public string Status { get; set; }
            [JsonProperty("data")]
            public Dictionary<string,string> Data { get; set; }
        }
		
		
		
	}
}
