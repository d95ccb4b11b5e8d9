// Stand-ins for the launcher's servers, both on 127.0.0.1: DynamoDB (the npm package dynalite), with the table
// Production_BuildList seeded from builds.json, and the CDN (a static file server over cdn/), with each build's
// zip made at start from the stand-in game bundle in the layout that its LauncherVersion unpacks.
const crypto = require('crypto'), fs = require('fs'), http = require('http'), path = require('path');
const AdmZip = require('adm-zip'), dynalite = require('dynalite'), finalhandler = require('finalhandler'), serveStatic = require('serve-static');

const dynamoPort = Number(process.env.DYNAMO_PORT || 4567), cdnPort = Number(process.env.CDN_PORT || 4568);
const cdn = `http://127.0.0.1:${cdnPort}`, root = path.join(__dirname, 'cdn'), TableName = 'Production_BuildList';

async function dynamo(action, body) {
    const response = await fetch(`http://127.0.0.1:${dynamoPort}`, {
        method: 'POST', body: JSON.stringify(body), headers: {
            'Content-Type': 'application/x-amz-json-1.0', 'X-Amz-Target': `DynamoDB_20120810.${action}`, 'X-Amz-Date': '20260101T000000Z',
            Authorization: 'AWS4-HMAC-SHA256 Credential=local/20260101/eu-west-2/dynamodb/aws4_request, SignedHeaders=host, Signature=local',
        },
    });
    if (!response.ok) throw new Error(`${action}: ${await response.text()}`);
}

// LauncherVersion 1 zips hold one top folder around the bundle; LauncherVersion 2 zips hold the bundle itself.
// 4 MB of game data make the download last, so that its progress can be watched.
const gameData = crypto.randomBytes(4 << 20);
function makeZip(build, file) {
    const zip = new AdmZip(), top = build.LauncherVersion === 1 ? `DoctorWho-WorldsApart-${build.VersionNumber}/` : '';
    zip.addLocalFolder(path.join(__dirname, 'DoctorWho-WorldsApart.app'), `${top}DoctorWho-WorldsApart.app`);
    zip.addFile(`${top}DoctorWho-WorldsApart.app/Contents/Resources/Data.bin`, gameData);
    fs.mkdirSync(path.dirname(file), { recursive: true });
    zip.writeZip(file);
}

(async () => {
    await new Promise(resolve => dynalite({ createTableMs: 0 }).listen(dynamoPort, '127.0.0.1', resolve));
    await dynamo('CreateTable', {
        TableName, AttributeDefinitions: [{ AttributeName: 'VersionNumber', AttributeType: 'S' }],
        KeySchema: [{ AttributeName: 'VersionNumber', KeyType: 'HASH' }], ProvisionedThroughput: { ReadCapacityUnits: 5, WriteCapacityUnits: 5 },
    });
    for (const build of JSON.parse(fs.readFileSync(path.join(__dirname, 'builds.json'), 'utf8'))) {
        const Item = {};
        for (const [key, value] of Object.entries(build))
            Item[key] = typeof value === 'number' ? { N: String(value) } : { S: value.replace('{CDN}', cdn) };
        await dynamo('PutItem', { TableName, Item });
        if (build.MacDownloadPath)
            makeZip(build, path.join(root, new URL(Item.MacDownloadPath.S).pathname));
    }
    const serve = serveStatic(root);
    http.createServer((req, res) => {
        const file = path.join(root, decodeURIComponent(new URL(req.url, cdn).pathname));
        if (!file.endsWith('.zip') || !fs.existsSync(file))
            return serve(req, res, finalhandler(req, res));
        // Builds stream at 1 MB/s, as from a far server.
        const data = fs.readFileSync(file);
        res.writeHead(200, { 'Content-Type': 'application/zip', 'Content-Length': data.length });
        let sent = 0;
        const timer = setInterval(() => {
            res.write(data.subarray(sent, sent += 128 << 10));
            if (sent >= data.length) res.end(clearInterval(timer));
        }, 125);
        res.on('close', () => clearInterval(timer));
    }).listen(cdnPort, '127.0.0.1',
        () => console.log(`services: ready (DynamoDB http://127.0.0.1:${dynamoPort}, CDN ${cdn})`));
})().catch(error => { console.error(error); process.exit(1); });
