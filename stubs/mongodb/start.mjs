// Stands in for the MongoDB server that 004_RKSComponent stores its receipts in: the in-memory
// MongoDB wire-protocol server of @push.rocks/smartmongo on 127.0.0.1.
// Usage: node start.mjs [port]   (default 27017); stops on SIGINT/SIGTERM.
import { congodb } from '@push.rocks/smartmongo';
import { HelloHandler } from '@push.rocks/smartmongo/dist_ts/congodb/server/handlers/HelloHandler.js';
import { CommandRouter } from '@push.rocks/smartmongo/dist_ts/congodb/server/CommandRouter.js';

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

// The failCommand fail point of a MongoDB server with test commands enabled, for the tests:
// {configureFailPoint: 'failCommand', mode: 'alwaysOn' | 'off' | {times: n},
//  data: {failCommands: [names], errorCode: n}} makes the named commands answer that error.
let failPoint = null;
const route = CommandRouter.prototype.route;
CommandRouter.prototype.route = async function (parsed)
{
    const { commandName, command } = parsed;
    if (commandName === 'configureFailPoint' && command.configureFailPoint === 'failCommand')
    {
        const mode = command.mode;
        failPoint = mode === 'off' ? null : { times: mode === 'alwaysOn' ? Infinity : Number(mode.times), names: command.data.failCommands, code: Number(command.data.errorCode) };
        return { ok: 1 };
    }
    if (failPoint && failPoint.times > 0 && failPoint.names.includes(commandName))
    {
        failPoint.times--;
        return { ok: 0, errmsg: "Failing command via 'failCommand' failpoint", code: failPoint.code, codeName: 'FailPoint' };
    }
    return route.call(this, parsed);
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
