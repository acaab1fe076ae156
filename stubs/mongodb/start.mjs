// Stands in for the MongoDB server that 004_RKSComponent stores its receipts in: the in-memory
// MongoDB wire-protocol server of @push.rocks/smartmongo on 127.0.0.1.
// Usage: node start.mjs [port]   (default 27017); stops on SIGINT/SIGTERM.
import { congodb } from '@push.rocks/smartmongo';
import { HelloHandler } from '@push.rocks/smartmongo/dist_ts/congodb/server/handlers/HelloHandler.js';

const port = parseInt(process.argv[2] || '27017', 10);

// The package answers every hello at once with a new process id, so a driver that streams its
// heartbeats (hello with topologyVersion) would ask again in a tight loop. Such a hello waits
// maxAwaitTimeMS, as a real server does when nothing changed, and the process id stays the same.
let processId = null;
const handle = HelloHandler.prototype.handle;
HelloHandler.prototype.handle = async function (context)
{
    const { command } = context;
    if (command.topologyVersion)
    {
        const wait = Math.min(Number(command.maxAwaitTimeMS ?? 10000), 10000);
        await new Promise((resolve) => setTimeout(resolve, wait));
    }
    const response = await handle.call(this, context);
    processId = processId ?? response.topologyVersion.processId;
    response.topologyVersion.processId = processId;
    return response;
};

const server = new congodb.CongoServer({ host: '127.0.0.1', port, storage: 'memory' });
await server.start();
console.log(`mongodb stand-in listening on 127.0.0.1:${port}`);

const stop = async () =>
{
    await server.stop();
    process.exit(0);
};
process.on('SIGINT', stop);
process.on('SIGTERM', stop);
