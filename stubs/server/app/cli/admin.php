<?php
// Náhrada za administráciu servera Tlačomat: ovládanie náhrady servera z príkazového riadku
// (ručne aj z testov). Dáta v TLAC_SERVER_DATA, ten istý priečinok ako beží server.
//   code                                  nový párovací kód
//   config kľúč=hodnota ...               printer, guard, dpi, max_pages, thumbs, poll_ms
//   job analyze|print <súbor> [pages=1-3 copies=2 color=0 duplex=long]
//   job scan [feeder=1 color=0 dpi=200 append=<úloha>]   (vypíše číslo novej úlohy)
//   cancel <úloha> | offer <verzia> | show [úloha]
require dirname(__DIR__) . '/lib.php';

function stop(string $msg): void
{
    fwrite(STDERR, $msg . "\n");
    exit(2);
}

function out($v): void
{
    echo is_string($v) || is_int($v) ? "$v\n" : json_encode($v, JSON_PRETTY_PRINT | JSON_UNESCAPED_SLASHES | JSON_UNESCAPED_UNICODE) . "\n";
}

// kľúč=hodnota → pole
function kv(array $args): array
{
    $r = [];
    foreach ($args as $a) {
        if (!str_contains($a, '=')) stop("Čakám kľúč=hodnota: $a");
        [$k, $v] = explode('=', $a, 2);
        $r[$k] = $v;
    }
    return $r;
}

function flag(array $o, string $k, bool $def): bool
{
    return isset($o[$k]) ? in_array(strtolower($o[$k]), ['1', 'true', 'yes'], true) : $def;
}

$a = array_slice($argv, 1);
switch ($a[0] ?? '') {
    case 'code':
        $c = rnd(8, 'ABCDEFGHJKLMNPQRSTUVWXYZ23456789');
        with_state(function (&$s) use ($c) { $s['codes'][$c] = ['used' => false, 'at' => date('c')]; });
        out(substr($c, 0, 4) . '-' . substr($c, 4));
        break;

    case 'config':
        out(with_state(function (&$s) use ($a) {
            foreach (kv(array_slice($a, 1)) as $k => $v) {
                if (!array_key_exists($k, DEFAULTS)) stop("Neznáme nastavenie: $k");
                $s['config'][$k] = is_bool(DEFAULTS[$k]) ? flag([$k => $v], $k, false) : (is_int(DEFAULTS[$k]) ? (int)$v : $v);
            }
            return $s['config'];
        }));
        break;

    case 'job':
        $type = $a[1] ?? '';
        if (!in_array($type, ['analyze', 'print', 'scan'])) stop('Použitie: job analyze|print <súbor> [voľby] | job scan [voľby]');
        $file = $type === 'scan' ? null : ($a[2] ?? '');
        if ($file !== null && !is_file($file)) stop("Súbor neexistuje: $file");
        $o = kv(array_slice($a, $type === 'scan' ? 2 : 3));
        out(with_state(function (&$s) use ($type, $file, $o) {
            $id = $s['next_job']++;
            $j = ['type' => $type, 'state' => 'queued', 'file' => null, 'doc' => '', 'options' => null,
                'cancel' => false, 'progress' => [], 'created' => date('c')];
            if ($file !== null) {
                $ext = strtolower(pathinfo($file, PATHINFO_EXTENSION));
                copy($file, $dest = data_dir() . "/files/$id.$ext");
                $j['file'] = file_info($dest, $ext);
            }
            if ($type === 'print') {
                // Bez pages=: všetky strany podľa analýzy toho istého súboru, inak prvá.
                $all = '1';
                foreach ($s['jobs'] as $p)
                    if (isset($p['analysis']) && $p['file']['sha256'] === $j['file']['sha256']) $all = '1-' . $p['analysis']['pages'];
                $j['doc'] = "Tlac-$id-" . rnd(8, 'abcdefghijklmnopqrstuvwxyz0123456789');
                $j['options'] = ['pages' => pages($o['pages'] ?? $all), 'copies' => (int)($o['copies'] ?? 1),
                    'color' => flag($o, 'color', true), 'duplex' => $o['duplex'] ?? 'none'];
            }
            if ($type === 'scan') {
                $base = (int)($o['append'] ?? 0);
                if ($base && !isset($s['jobs'][$base]['result'])) stop("Úloha $base nemá sken, ku ktorému sa dá pridať.");
                $j['file'] = $base ? $s['jobs'][$base]['result'] : null;
                $j['options'] = ['feeder' => flag($o, 'feeder', false), 'color' => flag($o, 'color', true),
                    'dpi' => (int)($o['dpi'] ?? $s['config']['dpi']), 'max_pages' => (int)($o['max_pages'] ?? 100),
                    'max_bytes' => 60 * 1024 * 1024, 'append' => $base > 0];
            }
            $s['jobs'][$id] = $j;
            return $id;
        }));
        break;

    case 'cancel':
        $id = (int)($a[1] ?? 0);
        with_state(function (&$s) use ($id) {
            if (!isset($s['jobs'][$id])) stop("Úloha $id neexistuje.");
            if (in_array($s['jobs'][$id]['state'], CLOSED)) stop("Úloha $id je už ukončená.");
            $s['jobs'][$id]['cancel'] = true;
        });
        out("Úloha $id sa zruší.");
        break;

    case 'offer':
        if (($a[1] ?? '') === '') stop('Použitie: offer <verzia>');
        with_state(function (&$s) use ($a) { $s['offer'] = $a[1]; });
        out("Ponúkam verziu $a[1].");
        break;

    case 'show':
        out(with_state(function (&$s) use ($a) {
            if (!isset($a[1])) return $s;
            return $s['jobs'][(int)$a[1]] ?? stop("Úloha $a[1] neexistuje.");
        }, false));
        break;

    default:
        stop("Použitie: admin.php code | config k=v ... | job analyze|print <súbor> [voľby] | job scan [voľby] | cancel <úloha> | offer <verzia> | show [úloha]");
}
