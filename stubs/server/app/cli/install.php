<?php
// Náhrada za inštalačný skript servera Tlačomat, ktorý spúšťa Program.Setup:
//   install.php local-init <url> [--rekey]
// Založí lokálne zariadenie (engine na tomto počítači), ak ešte nie je; s --rekey mu dá nový kľúč.
// Vypíše {"device_id", "key" (len nový, inak ""), "open_url"}.
require dirname(__DIR__) . '/lib.php';

$url = $argv[2] ?? '';
if (($argv[1] ?? '') !== 'local-init' || !preg_match('#^https?://#', $url)) {
    fwrite(STDERR, "Použitie: install.php local-init <url> [--rekey]\n");
    exit(2);
}
$rekey = in_array('--rekey', $argv, true);

echo json_encode(with_state(function (&$s) use ($rekey) {
    $key = '';
    $id = array_key_first(array_filter($s['devices'], fn($d) => $d['local']));
    if ($id === null) {
        [$id, $key] = new_device($s, 'Tento počítač', gethostname(), true);
    } elseif ($rekey) {
        $s['devices'][$id]['key'] = $key = b64url(random_bytes(32));
    }
    return ['device_id' => $id, 'key' => $key];
}) + ['open_url' => rtrim($url, '/') . '/'], JSON_UNESCAPED_SLASHES) . "\n";
