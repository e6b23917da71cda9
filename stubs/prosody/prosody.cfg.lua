-- Settings of Debian's prosody as the XMPP server of the CMM and its tests, on 127.0.0.1 only:
-- plain text login (SASL PLAIN and legacy jabber:iq:auth) without TLS, rooms (MUC) and
-- publish-subscribe. Start it with stubs/prosody/start.sh, which also makes the test accounts.
run_as_root = true
pidfile = "/tmp/backend-prosody/prosody.pid"
data_path = "/tmp/backend-prosody/data"
log = { info = "/tmp/backend-prosody/prosody.log" }

interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
component_ports = { 5347 }
component_interfaces = { "127.0.0.1" }

c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"
admins = { "admin@localhost" }

modules_enabled = {
	"roster"; "saslauth"; "legacyauth"; "disco"; "ping"; "presence"; "message"; "iq"; "posix";
}
modules_disabled = { "s2s"; "tls" }

VirtualHost "localhost"

-- The AVL receiver's account avl@avl.localhost: location presence goes there.
VirtualHost "avl.localhost"

Component "conference.localhost" "muc"
	muc_room_locking = false

Component "pubsub.localhost" "pubsub"
	autocreate_on_subscribe = true
	autocreate_on_publish = true

-- The room archive component; stubs/RoomArchive connects as it.
Component "jpc.fentetix"
	component_secret = "archive-secret"
