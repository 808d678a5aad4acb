// Stands in for the local streaming server that FmetpStreamBroadcaster starts: a websocket relay
// with rooms on 127.0.0.1 (protocol in the README). It ends when the process that started it ends.
const { WebSocketServer } = require('ws');

const port = Number(process.env.PRIRARIX_WS_PORT || 3000);
const parent = process.ppid;
const rooms = new Map();
let nextId = 1;

// A closed output pipe means the starter let go of this server.
process.stdout.on('error', () => process.exit(0));
setInterval(() => { if (process.ppid !== parent) process.exit(0); }, 500);

const wss = new WebSocketServer({ host: '127.0.0.1', port });
wss.on('listening', () => console.log(`fmwebsocket started on 127.0.0.1:${port}`));
wss.on('error', e => { console.log(`Error: ${e.message}`); process.exit(1); });
wss.on('connection', ws => {
    const id = nextId++;
    let room = null;
    const leave = () => {
        if (!room) return;
        const clients = rooms.get(room);
        clients.delete(ws);
        if (!clients.size) rooms.delete(room);
        console.log(`leave ${room} client ${id} (${clients.size} left)`);
        room = null;
    };
    ws.on('message', (data, isBinary) => {
        if (isBinary) {
            if (room) for (const other of rooms.get(room)) if (other !== ws) other.send(data);
            return;
        }
        const [command, name] = data.toString().split(' ');
        if (command !== 'join' || !name) return;
        leave();
        room = name;
        if (!rooms.has(room)) rooms.set(room, new Set());
        rooms.get(room).add(ws);
        console.log(`join ${room} client ${id} (${rooms.get(room).size} in room)`);
        ws.send(`joined ${room} ${rooms.get(room).size}`);
    });
    ws.on('close', leave);
    ws.on('error', () => {});
});
