<?php
// Náhrada za knižnicu servera Tlačomat (párovanie, zariadenia, úlohy enginu).
// Celý stav je jeden JSON súbor v priečinku z TLAC_SERVER_DATA, zamknutý počas zápisu;
// nahrané súbory, skeny a náhľady ležia vedľa neho v files/.

const DEFAULTS = ['printer' => '', 'guard' => false, 'dpi' => 300, 'max_pages' => 300, 'thumbs' => 24, 'poll_ms' => 3000];
const CLOSED = ['analyzed', 'scanned', 'done', 'failed'];

function data_dir(): string
{
    $d = getenv('TLAC_SERVER_DATA');
    if (!$d) {
        fwrite(fopen('php://stderr', 'w'), "Nastav TLAC_SERVER_DATA na priečinok dát servera (<dáta enginu>/server).\n");
        exit(2);
    }
    if (!is_dir("$d/files")) mkdir("$d/files", 0700, true);
    return $d;
}

// Zavolá $fn(&$stav) pod zámkom; so $write uloží zmenený stav (atomicky cez premenovanie).
function with_state(callable $fn, bool $write = true)
{
    $d = data_dir();
    $lock = fopen("$d/state.lock", 'c');
    flock($lock, $write ? LOCK_EX : LOCK_SH);
    try {
        $s = json_decode((string)@file_get_contents("$d/state.json"), true) ?: [];
        $s += ['next_device' => 1, 'next_job' => 1, 'devices' => [], 'codes' => [], 'jobs' => [],
            'config' => [], 'offer' => '', 'guard' => [], 'updates' => []];
        $s['config'] += DEFAULTS;
        $r = $fn($s);
        if ($write) {
            file_put_contents("$d/state.tmp", json_encode($s, JSON_PRETTY_PRINT | JSON_UNESCAPED_SLASHES | JSON_UNESCAPED_UNICODE));
            rename("$d/state.tmp", "$d/state.json");
        }
        return $r;
    } finally {
        flock($lock, LOCK_UN);
        fclose($lock);
    }
}

function b64url(string $b): string { return rtrim(strtr(base64_encode($b), '+/', '-_'), '='); }

function normalize_code(string $c): string { return preg_replace('/[^A-Z0-9]/', '', strtoupper($c)); }

// Nové zariadenie s 32-bajtovým kľúčom; vráti [id, kľúč v base64url].
function new_device(array &$s, string $name, string $machine, bool $local = false): array
{
    $id = $s['next_device']++;
    $key = b64url(random_bytes(32));
    $s['devices'][$id] = ['name' => $name, 'machine' => $machine, 'key' => $key, 'local' => $local,
        'paired' => date('c'), 'status' => null];
    return [$id, $key];
}

function rnd(int $n, string $abc): string
{
    $r = '';
    for ($i = 0; $i < $n; $i++) $r .= $abc[random_int(0, strlen($abc) - 1)];
    return $r;
}

// "1-3,5" → [1, 2, 3, 5]
function pages(string $spec): array
{
    $out = [];
    foreach (explode(',', $spec) as $part) {
        [$a, $b] = array_pad(explode('-', trim($part), 2), 2, null);
        for ($p = (int)$a; $p <= (int)($b ?? $a); $p++) $out[] = $p;
    }
    return $out;
}

// Úloha pre engine tak, ako ju číta Engine.ParseTask.
function task(int $id, array $j): array
{
    $t = ['type' => $j['type'], 'job' => $id];
    if ($j['file']) $t['file'] = ['ext' => $j['file']['ext'], 'size' => $j['file']['size'], 'sha256' => $j['file']['sha256']];
    if ($j['doc'] !== '') $t['doc'] = $j['doc'];
    if ($j['options']) $t['options'] = $j['options'];
    return $t;
}

// Záznam o súbore úlohy: cesta, prípona, veľkosť, SHA-256.
function file_info(string $path, string $ext): array
{
    return ['path' => $path, 'ext' => $ext, 'size' => filesize($path), 'sha256' => hash_file('sha256', $path)];
}
