/*
 * Serves as the executable entry point: it reads the command-line options, checks the sandbox
 * root, and then runs the server over stdio. Each non-empty stdin line is passed to
 * McpServer.Handle, and each non-null reply is written as one stdout line. Diagnostics go to
 * stderr so that stdout carries protocol messages only. The process ends with code 0 at end of
 * input and code 1 on a bad root.
 */
using System;
using System.IO;
using System.Text;

namespace Elephant.Mcp
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = null;

            // Options are handled in order. --version or --help exits as soon as it is seen, and a
            // later --root overrides an earlier one. Unknown arguments are ignored, and a trailing
            // --root with no value leaves root null.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length)
                {
                    root = args[i + 1];
                    i++;
                }
                else if (args[i] == "--version")
                {
                    Console.Out.WriteLine("Elephant.Mcp " + ElephantMcpVersion.Value);
                    return 0;
                }
                else if (args[i] == "--help" || args[i] == "-h")
                {
                    Console.Out.WriteLine("usage: Elephant.Mcp --root <dir>");
                    Console.Out.WriteLine("  speaks JSON-RPC 2.0 over stdio (Model Context Protocol).");
                    Console.Out.WriteLine("  --root sandboxes the server to a directory tree.");
                    return 0;
                }
            }

            // Exit code 1 signals a startup failure. Nothing has been written to stdout at this
            // point.
            if (string.IsNullOrEmpty(root))
            {
                Console.Error.WriteLine("Elephant.Mcp: --root <dir> is required.");
                return 1;
            }

            string fullRoot;
            // A relative root is resolved against the current working directory.
            try { fullRoot = Path.GetFullPath(root); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Elephant.Mcp: invalid --root: " + ex.Message);
                return 1;
            }
            if (!Directory.Exists(fullRoot))
            {
                Console.Error.WriteLine("Elephant.Mcp: root does not exist: " + fullRoot);
                return 1;
            }

            // MCP stdio transport is one JSON-RPC message per line.
            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // UTF8Encoding(false) writes no byte-order mark, so the first byte the client reads is
            // JSON. AutoFlush sends each reply at once instead of leaving it buffered.
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
            {
                AutoFlush = true,
                NewLine = "\n",
            };

            Console.Error.WriteLine("Elephant.Mcp: ready, root=" + fullRoot);

            var server = new McpServer(fullRoot);
            string line;
            while ((line = stdin.ReadLine()) != null)
            {
                // Blank lines are skipped without any response.
                if (line.Length == 0) continue;
                string response;
                try
                {
                    response = server.Handle(line);
                }
                catch (Exception ex)
                {
                    // The full exception goes to stderr, and the client gets a -32603 error with a
                    // null id, since the request's id is not available here.
                    Console.Error.WriteLine($"Elephant.Mcp: handler crash: {ex}");
                    response = JsonRpc.ErrorResponse(null, -32603, "internal error");
                }
                if (response != null) stdout.WriteLine(response);
            }
            return 0;
        }
    }
}
