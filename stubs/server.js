// Stand-in for a Bitwarden server, for tests only: serves one account and its vault, read from a
// JSON file, to the real `bw` CLI on 127.0.0.1. It checks the API key, the master password hash
// and the two-step code, and encrypts the vault from the file the way `bw` expects.
// Usage: node server.js VAULT.json PORT
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');

const vault = JSON.parse(fs.readFileSync(process.argv[2], 'utf8'));
const port = Number(process.argv[3] || 8087);
const base = `http://127.0.0.1:${port}`;
const iterations = 600000;
const b64 = (buffer) => Buffer.from(buffer).toString('base64');
const hmac = (key, data) => crypto.createHmac('sha256', key).update(data).digest();

// Keys: the master key and its hash come from the password; the user, organization and RSA keys
// are made anew at each start.
const email = vault.email.toLowerCase();
const masterKey = crypto.pbkdf2Sync(vault.masterPassword, email, iterations, 32, 'sha256');
const passwordHash = b64(crypto.pbkdf2Sync(masterKey, vault.masterPassword, 1, 32, 'sha256'));
const stretchedKey = Buffer.concat([hmac(masterKey, 'enc\x01'), hmac(masterKey, 'mac\x01')]);
const userKey = crypto.randomBytes(64);
const rsa = crypto.generateKeyPairSync('rsa', { modulusLength: 2048 });
const orgKeys = Object.fromEntries(vault.organizations.map((org) => [org.id, crypto.randomBytes(64)]));

// An encrypted string of type 2: AES-256-CBC under the first half of the key, HMAC under the second.
function encrypt(plain, key) {
  if (plain === null || plain === undefined) return null;
  const iv = crypto.randomBytes(16);
  const cipher = crypto.createCipheriv('aes-256-cbc', key.subarray(0, 32), iv);
  const data = Buffer.concat([cipher.update(Buffer.from(plain)), cipher.final()]);
  const mac = hmac(key.subarray(32), Buffer.concat([iv, data]));
  return `2.${b64(iv)}|${b64(data)}|${b64(mac)}`;
}

const protectedKey = encrypt(userKey, stretchedKey);
const privateKey = encrypt(rsa.privateKey.export({ type: 'pkcs8', format: 'der' }), userKey);
const accountKeys = {
  publicKeyEncryptionKeyPair: { publicKey: b64(rsa.publicKey.export({ type: 'spki', format: 'der' })), wrappedPrivateKey: privateKey },
  signatureKeyPair: null,
  securityState: null,
};
const masterPasswordUnlock = {
  Kdf: { KdfType: 0, Iterations: iterations, Memory: null, Parallelism: null },
  MasterKeyEncryptedUserKey: protectedKey,
  Salt: email,
};
const now = new Date().toISOString();

// The vault, encrypted once at start so that every sync gives the same ids and values.
const ciphers = vault.items.map((item) => {
  const key = item.organizationId ? orgKeys[item.organizationId] : userKey;
  return {
    Object: 'cipherDetails', Id: crypto.randomUUID(), OrganizationId: item.organizationId || null,
    FolderId: item.folderId || null, Type: item.type, Name: encrypt(item.name, key), Notes: encrypt(item.notes, key),
    Favorite: false, Edit: true, ViewPassword: true, Permissions: { Delete: true, Restore: true },
    OrganizationUseTotp: false, RevisionDate: now, CreationDate: now, DeletedDate: null, ArchivedDate: null,
    CollectionIds: item.collectionIds || [], Reprompt: 0, Key: null,
    Login: item.login ? { Username: encrypt(item.login.username, key), Password: encrypt(item.login.password, key), Uris: [], Totp: null, PasswordRevisionDate: null } : null,
    SecureNote: item.type === 2 ? { Type: 0 } : null,
    Fields: item.fields ? item.fields.map((f) => ({ Name: encrypt(f.name, key), Value: encrypt(f.value, key), Type: f.type })) : null,
    Attachments: null, PasswordHistory: null,
  };
});

const sync = {
  Object: 'sync',
  Profile: {
    Object: 'profile', Id: vault.userId, Name: vault.name, Email: vault.email, EmailVerified: true, Premium: false,
    PremiumFromOrganization: false, Culture: 'en-US', TwoFactorEnabled: Boolean(vault.twoFactorCode), Key: protectedKey,
    PrivateKey: privateKey, AccountKeys: accountKeys, SecurityStamp: vault.userId, ForcePasswordReset: false,
    UsesKeyConnector: false, CreationDate: now, VerifyDevices: false, AvatarColor: null, Providers: [],
    ProviderOrganizations: [],
    Organizations: vault.organizations.map((org) => ({
      Object: 'profileOrganization', Id: org.id, Name: org.name,
      Key: `4.${b64(crypto.publicEncrypt({ key: rsa.publicKey, oaepHash: 'sha1' }, orgKeys[org.id]))}`,
      Type: 2, Status: 2, Enabled: true, Seats: 5, MaxCollections: 5, UsePolicies: false, UseTotp: false,
      UsersGetPremium: false, UsePasswordManager: true, Permissions: null,
    })),
  },
  Folders: vault.folders.map((f) => ({ Id: f.id, Name: encrypt(f.name, userKey), RevisionDate: now })),
  Collections: vault.organizations.flatMap((org) => org.collections.map((c) => ({
    Object: 'collectionDetails', Id: c.id, OrganizationId: org.id, Name: encrypt(c.name, orgKeys[org.id]),
    ExternalId: null, ReadOnly: false, HidePasswords: false, Manage: true,
  }))),
  Ciphers: ciphers, Domains: null, Policies: [], Sends: [], UserDecryption: { MasterPasswordUnlock: masterPasswordUnlock },
};

function token() {
  const seconds = Math.floor(Date.now() / 1000);
  const part = (value) => Buffer.from(JSON.stringify(value)).toString('base64url');
  const payload = {
    sub: vault.userId, email: vault.email, name: vault.name, premium: false, nbf: seconds, exp: seconds + 3600,
    iss: `${base}/identity`, email_verified: true, amr: ['Application'], client_id: 'cli', scope: ['api', 'offline_access'],
  };
  return {
    access_token: `${part({ alg: 'RS256', typ: 'JWT' })}.${part(payload)}.${crypto.randomBytes(32).toString('base64url')}`,
    expires_in: 3600, token_type: 'Bearer', refresh_token: crypto.randomBytes(32).toString('hex'), scope: 'api offline_access',
    Key: protectedKey, PrivateKey: privateKey, AccountKeys: accountKeys, Kdf: 0, KdfIterations: iterations, KdfMemory: null, KdfParallelism: null,
    ForcePasswordReset: false,
    ResetMasterPassword: false, MasterPasswordPolicy: null, ApiUseKeyConnector: false,
    UserDecryptionOptions: { HasMasterPassword: true, MasterPasswordUnlock: masterPasswordUnlock, Object: 'userDecryptionOptions' },
  };
}

const twoFactorRequired = {
  error: 'invalid_grant', error_description: 'Two factor required.', TwoFactorProviders: ['0'],
  TwoFactorProviders2: { 0: null }, MasterPasswordPolicy: null,
};
const badPassword = {
  error: 'invalid_grant', error_description: 'invalid_username_or_password',
  ErrorModel: { Message: 'Username or password is incorrect. Try again.', Object: 'error' },
};

// Answers the token endpoint: [status, body].
function connectToken(form) {
  switch (form.get('grant_type')) {
    case 'client_credentials':
      return form.get('client_id') === vault.clientId && form.get('client_secret') === vault.clientSecret
        ? [200, token()] : [400, { error: 'invalid_client' }];
    case 'password':
      if (form.get('username').toLowerCase() !== email || form.get('password') !== passwordHash) return [400, badPassword];
      if (vault.twoFactorCode && (form.get('twoFactorProvider') !== '0' || form.get('twoFactorToken') !== String(vault.twoFactorCode))) {
        return [400, twoFactorRequired];
      }
      return [200, token()];
    case 'refresh_token':
      return [200, token()];
    default:
      return [400, { error: 'unsupported_grant_type' }];
  }
}

// Answers one request: [status, body].
function route(method, path, body) {
  switch (`${method} ${path}`) {
    case 'GET /api/config':
      return [200, {
        version: '2025.10.0', gitHash: 'stub', server: null,
        environment: { vault: base, api: `${base}/api`, identity: `${base}/identity`, notifications: null, sso: '' },
        featureStates: {}, object: 'config',
      }];
    case 'POST /identity/accounts/prelogin':
      return [200, { kdf: 0, kdfIterations: iterations, kdfMemory: null, kdfParallelism: null }];
    case 'POST /identity/connect/token':
      return connectToken(new URLSearchParams(body));
    case 'GET /api/sync':
      return [200, sync];
    case 'POST /api/accounts/verify-password':
      return JSON.parse(body || '{}').masterPasswordHash === passwordHash
        ? [200, null] : [400, { message: 'Invalid password.', object: 'error' }];
    case 'GET /api/accounts/revision-date':
      return [200, Date.parse(now)];
    default:
      return [404, { message: 'Not found.', object: 'error' }];
  }
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', (chunk) => { body += chunk; });
  req.on('end', () => {
    const [status, answer] = route(req.method, new URL(req.url, base).pathname, body);
    if (process.env.BW_STUB_LOG) console.error(req.method, req.url, status);
    if (answer === null) return res.writeHead(status).end();
    res.writeHead(status, { 'Content-Type': 'application/json' }).end(JSON.stringify(answer));
  });
}).listen(port, '127.0.0.1', () => console.log(`listening on ${base}`));
