using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;

namespace AzureDevOpsVariableChecking
{
    class Program
    {
        private const int ERROR_BAD_SCOPING = 160;
        private const int ERROR_UNREADABLE_DEFINITION = 1;
        static void Main(string[] args)
        {
            // Fixed at ten slots, so at most ten ignored environments fit (args 5 to 14); an
            // eleventh extra argument throws before any request is made.
            string[] environments = new string[10];
            Console.WriteLine("HELLO WORLD!!! Testing {0} in {1}", args[0],args[1]);
            IRestResponse response;
            // Argument order is project, definition id, PAT, user, base URL, then ignored
            // environments; the base URL must end so that the project name completes the path.
            string url = args[4] + args[0] + "/?definitionId=" + args[1] + "&api-version=5.1";
            RestRequest request;
            if(args.Length>5)
            {
                for (int i = 5; i < args.Length; i++)
                {
                    environments[i-5]=args[i];
                }
            }

            RestClient client = new RestClient(url);
            // Basic auth takes the user first and the PAT as password, the reverse of their
            // argument order.
            client.Authenticator = new HttpBasicAuthenticator(args[3], args[2]);
            request = new RestRequest(Method.GET);
            response = client.Execute(request);

            // first make sure we can parse the response.  
            // This can fail if the user forgets to unscope the DevOpsAuthPat and DevOpsOrgUrl.
            // If we get an error content will have the details.  Don't really want to put the PAT into the error
            // message for others to see.
            try
            {
                var json = JObject.Parse(response.Content);
                Console.WriteLine("Processing {0} environments", json["environments"].Count());

                for (int i=0; i< environments.Length; i++)
                {
                    if(environments[i]!=null)
                    {
                        Console.WriteLine("Ignoring the Environment " + environments[i]);
                    }
                }
                // In Azure DevOps there is a concept of scope at the environment level for releases.
                // You can use it to restrict what service connections and variable group
                // are available to release environments.  V2 builds do not have this concept.
                // This test checks to make sure all scoped objects available to the build are in
                // every environment.  If they are not, this can cause a failure in Azure DevOps at runtime.
                int numberOfEnvironments = json["environments"].Count();
                List<string> allVariables = new List<string>();
                for (int i = 0; i < numberOfEnvironments; i++)
                {
                    // Reparsing the variables object lets us enumerate property names; duplicates
                    // across environments are kept once, in first-seen order.
                    IList<string> vars = JObject.Parse(json["environments"][i]["variables"].ToString()).Properties().Select(p => p.Name).ToList();
                    for(int j=0;j<vars.Count();j++)
                    {
                        if(!(allVariables.Contains(vars[j])))
                        allVariables.Add(vars[j]);
                    }
                    
                }
                bool fail = false;
                for (int i = 0; i < numberOfEnvironments; i++)
                {
                    try
                    {
                        // parse the scoped variables for each build.
                        // You cannot directly index these properties so we take the variables and create a list.
                        IList<string> vars = JObject.Parse(json["environments"][i]["variables"].ToString()).Properties().Select(p => p.Name).ToList();
                        // allVariables is the union across every environment, so each missing name
                        // is reported per environment rather than only against a single reference
                        // environment.
                        for (int j = 0; j < allVariables.Count(); j++)
                        {
                            string variableName = allVariables[j];
                            string environmentName = json["environments"][i]["name"].ToString();
                            // if the variable is not in this environment's variable list,
                            // and this environment is not supposed to be ignored.
                            
                            if (!vars.Contains(variableName) && !environments.Contains(environmentName))
                            {
                                Console.WriteLine("{0} is not scoped in {1}", variableName, json["environments"][i]["name"]);
                                fail = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // It is not really an error when an environment doesn't have scoped variables.
                        Console.WriteLine("FINISHED!! {0}", e.ToString());
                    }
                }
                //If we find errors we want to return to Azure DevOps to flag the build as failed.
                if (fail)
                {
                    // Only the exit code marks failure; the process still ends normally so all
                    // gaps get printed first.
                    Environment.ExitCode = ERROR_BAD_SCOPING;
                }

            }
            catch (Exception)
            {
                // Only the response body is printed on failure, never the arguments, so the PAT
                // stays out of the log.
                Console.WriteLine(response.Content ?? "");
                // No check was done, so the step must not pass.
                Environment.ExitCode = ERROR_UNREADABLE_DEFINITION;
            }
        }
    }
}
