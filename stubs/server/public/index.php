<?php
// Náhrada za webovú aplikáciu servera Tlačomat: API enginu pod /api/ (smerovač pre php -S).
// Odpovede sú JSON, chyby {"error": kód, "message": text} so stavom 4xx.
require dirname(__DIR__) . '/app/lib.php';

function answer($data, int $status = 200): void
{
    http_response_code($status);
    header('Content-Type: application/json; charset=utf-8');
    echo json_encode($data, JSON_UNESCAPED_SLASHES | JSON_UNESCAPED_UNICODE);
    exit;
}

function fail(int $status, string $code, string $message): void
{
    answer(['error' => $code, 'message' => $message], $status);
}

function body(): array
{
    $b = json_decode($GLOBALS['raw'], true);
    if (!is_array($b)) fail(400, 'bad_request', 'Telo požiadavky nie je JSON objekt.');
    return $b;
}

$method = $_SERVER['REQUEST_METHOD'];
$path = parse_url($_SERVER['REQUEST_URI'], PHP_URL_PATH);
$raw = file_get_contents('php://input');
if (!str_starts_with($path, '/api/')) {
    answer(with_state(fn(&$s) => ['server' => 'Tlačomat (náhrada)', 'devices' => count($s['devices']), 'jobs' => count($s['jobs'])], false));
}
$route = substr($path, 5);

if ($route === 'engine/pair' && $method === 'POST') {
    $b = body();
    $code = normalize_code((string)($b['code'] ?? ''));
    $r = with_state(function (&$s) use ($b, $code) {
        if ($code === '' || !isset($s['codes'][$code]) || $s['codes'][$code]['used']) return null;
        $name = trim((string)($b['name'] ?? '')) ?: (string)($b['machine'] ?? 'engine');
        [$id, $key] = new_device($s, $name, (string)($b['machine'] ?? ''));
        $s['devices'][$id]['version'] = (string)($b['version'] ?? '');
        $s['codes'][$code]['used'] = $id;
        return ['device_id' => $id, 'key' => $key, 'name' => $name];
    });
    $r ? answer($r) : fail(400, 'bad_code', 'Párovací kód je neplatný alebo už bol použitý.');
}

// Podpis: hex HMAC-SHA256(kľúč, metóda \n cesta \n čas \n nonce \n sha256 tela), ako Api.Signature.
$dev = (int)($_SERVER['HTTP_X_TLAC_DEVICE'] ?? 0);
$key = with_state(fn(&$s) => $s['devices'][$dev]['key'] ?? null, false);
if ($key === null) fail(401, 'unknown_device', 'Toto zariadenie server nepozná: spáruj engine znova.');
$time = $_SERVER['HTTP_X_TLAC_TIME'] ?? '';
$canon = "$method\n$route\n$time\n" . ($_SERVER['HTTP_X_TLAC_NONCE'] ?? '') . "\n" . hash('sha256', $raw);
$want = hash_hmac('sha256', $canon, base64_decode(strtr($key, '-_', '+/')));
if (!ctype_digit($time) || abs(time() - (int)$time) > 300 || !hash_equals($want, strtolower($_SERVER['HTTP_X_TLAC_SIGNATURE'] ?? '')))
    fail(401, 'auth', 'Podpis požiadavky nesedí alebo má zlý čas.');

if ($route === 'engine/poll' && $method === 'POST') {
    $b = body();
    answer(with_state(function (&$s) use ($b, $dev) {
        $st = ['at' => date('c')];
        foreach (['printers', 'printer', 'scanner', 'converters', 'busy', 'version'] as $k) $st[$k] = $b[$k] ?? null;
        $s['devices'][$dev]['status'] = $st;
        $c = $s['config'];
        $r = ['config' => ['printer' => (string)$c['printer'], 'guard' => (bool)$c['guard'], 'dpi' => (int)$c['dpi'],
            'max_pages' => (int)$c['max_pages'], 'thumbs' => (int)$c['thumbs']],
            'tasks' => [], 'cancel' => [], 'poll_ms' => (int)$c['poll_ms'], 'latest_version' => $s['offer'] ?: '3.0.0'];
        foreach ($s['jobs'] as $id => $j) {
            if (in_array($j['state'], CLOSED)) continue;
            $r['tasks'][] = task($id, $j);
            if ($j['cancel']) $r['cancel'][] = $id;
        }
        // Ponuka aktualizácie trvá, kým engine nehlási ponúkanú verziu.
        if ($s['offer'] !== '' && $st['version'] !== $s['offer']) $r['update'] = ['version' => $s['offer']];
        return $r;
    }));
}

if (preg_match('#^engine/jobs/(\d+)/(file|progress|analysis|done|fail|scan)$#', $route, $m)) {
    [, $id, $what] = $m;
    $id = (int)$id;
    $job = with_state(fn(&$s) => $s['jobs'][$id] ?? null, false);
    if ($job === null) fail(404, 'unknown_job', 'Úloha neexistuje.');
    if ($what === 'file' && $method === 'GET') {
        if (!$job['file']) fail(404, 'no_file', 'Úloha nemá súbor.');
        header('Content-Type: application/octet-stream');
        header('Content-Length: ' . filesize($job['file']['path']));
        readfile($job['file']['path']);
        exit;
    }
    if ($method !== 'POST' || $what === 'file') fail(405, 'method', 'Nepovolená metóda.');
    if (in_array($job['state'], CLOSED)) fail(409, 'job_closed', 'Úloha je už ukončená.');
    $dir = data_dir() . '/files';
    $rec = [];
    if ($what === 'scan') {
        if (!str_starts_with($raw, '%PDF')) fail(422, 'bad_scan', 'Sken nie je PDF.');
        file_put_contents("$dir/$id-scan.pdf", $raw);
        $rec = file_info("$dir/$id-scan.pdf", 'pdf');
    } elseif ($what === 'analysis') {
        $b = body();
        $rec = ['pages' => (int)($b['pages'] ?? 0), 'thumbs' => []];
        foreach (array_values($b['thumbs'] ?? []) as $n => $t) {
            $png = base64_decode((string)$t, true);
            if ($png === false || !str_starts_with($png, "\x89PNG\r\n\x1a\n")) fail(422, 'bad_thumb', 'Náhľad nie je PNG.');
            file_put_contents($f = "$dir/$id-thumb-" . ($n + 1) . '.png', $png);
            $rec['thumbs'][] = $f;
        }
    } else {
        $rec = body();
    }
    with_state(function (&$s) use ($id, $what, $rec, $dev) {
        $j = &$s['jobs'][$id];
        $j['device'] = $dev;
        if ($what === 'progress') { $j['progress'][] = $rec + ['at' => date('c')]; return; }
        $j[$what === 'scan' ? 'result' : $what] = $rec;
        $j['state'] = ['scan' => 'scanned', 'analysis' => 'analyzed', 'done' => 'done', 'fail' => 'failed'][$what];
    });
    answer(['ok' => true]);
}

if (($route === 'engine/guard' || $route === 'engine/update') && $method === 'POST') {
    $b = body();
    with_state(function (&$s) use ($route, $b, $dev) {
        if ($route === 'engine/update') { $s['updates'][] = $b + ['device' => $dev, 'at' => date('c')]; return; }
        foreach ((array)($b['removed'] ?? []) as $r) $s['guard'][] = (array)$r + ['device' => $dev, 'at' => date('c')];
    });
    answer(['ok' => true]);
}

fail(404, 'not_found', 'Neznáma adresa API.');
