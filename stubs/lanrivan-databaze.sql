-- Stand-in for the POS system's database (schemas, tables, seed data and functions used by the EET wizard),
-- for trying and testing the wizard; not the real product.
-- Run by psql as the role lanrivan (ON_ERROR_STOP=1) in a fresh empty database owned by lanrivan.
create extension if not exists pgcrypto;

create schema admin_core;
create schema admin_base;
create schema admin_config;
create schema admin_lanrivan;

-- Users, session, rights ---------------------------------------------------

create table admin_core.UZIVATEL (JMENO text primary key, HESLO text not null);
create table admin_core.SESSION (
  SESSIONID text primary key,
  JMENO text not null references admin_core.UZIVATEL,
  APLIKACE text,
  OD timestamptz default now());
create table admin_base.PRAVO (
  JMENO text references admin_core.UZIVATEL, APLIKACE text, PRAVO text,
  primary key (JMENO, APLIKACE, PRAVO));

insert into admin_core.UZIVATEL
select j, crypt(j, gen_salt('bf')) from unnest(array['spravce', 'cisnik', 'ucetni']) j;
insert into admin_base.PRAVO values
  ('spravce', 'SEPTIMAPP', 'FIN\TRZBYSELALL'),
  ('spravce', 'SEPTIMAPP', 'PENIZE\TRASAPENEZVIEW'),
  ('spravce', 'SEPTIMAPP', 'ZAKLPARSYS\SKUPINAVIEW'),
  ('spravce', 'BASE', 'BASEPERM\SEQUENCEEDT'),
  ('cisnik', 'SEPTIMAPP', 'PENIZE\TRASAPENEZVIEW'),
  ('cisnik', 'SEPTIMAPP', 'ZAKLPARSYS\SKUPINAVIEW'),
  ('cisnik', 'BASE', 'BASEPERM\SEQUENCEEDT'),
  ('ucetni', 'SEPTIMAPP', 'FIN\TRZBYSELALL'),
  ('ucetni', 'BASE', 'BASEPERM\SEQUENCEEDT');

create function admin_core.SESSIONLogin(a_JMENO text, a_HESLO text, a_APP text, a_JAZYK text, a_NOVA boolean)
returns table (a_SESSIONID text) language plpgsql as $$
declare
  v_id text;
begin
  if not coalesce((select u.HESLO = crypt(a_HESLO, u.HESLO) from admin_core.UZIVATEL u where u.JMENO = a_JMENO), false) then
    raise exception 'Neplatné jméno nebo heslo.' using errcode = 'ASWER';
  end if;
  v_id := gen_random_uuid()::text;
  insert into admin_core.SESSION (SESSIONID, JMENO, APLIKACE) values (v_id, a_JMENO, a_APP);
  perform set_config('lanrivan.uzivatel', a_JMENO, false);
  perform set_config('lanrivan.session', v_id, false);
  return query select v_id;
end $$;

create function admin_core.SESSIONLogout() returns void language plpgsql as $$
begin
  delete from admin_core.SESSION where SESSIONID = current_setting('lanrivan.session', true);
  perform set_config('lanrivan.uzivatel', '', false);
  perform set_config('lanrivan.session', '', false);
end $$;

create function admin_lanrivan.V_CHECKPerm(a_APP text, a_PRAVO text, a_X integer) returns boolean
language sql stable as $$
  select exists (select 1 from admin_base.PRAVO p
                 where p.JMENO = nullif(current_setting('lanrivan.uzivatel', true), '')
                   and p.APLIKACE = a_APP and p.PRAVO = a_PRAVO)
$$;

create function admin_base.V_CHECKPermB(a_APP text, a_PRAVO text, a_X integer) returns boolean
language sql stable as $$
  select admin_lanrivan.V_CHECKPerm(a_APP, a_PRAVO, a_X)
$$;

-- Versions -----------------------------------------------------------------

create table admin_base.B_MODUL (KLIC text primary key, VERZE text);
insert into admin_base.B_MODUL values ('ADMIN', '4.2.1'), ('KASA', '4.2.0'), ('EETCZ', null);

create function admin_base.B_MODULGetFullVersions() returns table (KLIC text, FULLVERSION text)
language sql stable as $$
  select m.KLIC, rpad(coalesce(m.VERZE, ''), 16, ' ') || '...' from admin_base.B_MODUL m order by m.KLIC
$$;

-- Replication --------------------------------------------------------------

create table admin_config.C_DATABASE (
  DBFLID serial primary key, KEY text, NAME text not null, DBNAME text not null, DBTYPE text not null, ACTIVE boolean);
create view admin_config.C_DATABASE_Replication_V as
  select DBNAME, DBTYPE, ACTIVE from admin_config.C_DATABASE;
insert into admin_config.C_DATABASE (KEY, NAME, DBNAME, DBTYPE, ACTIVE) values
  ('CD', 'Centrála', current_database(), 'CD', true),
  ('RD1', 'Pobočka', 'lanrivan_pobocka', 'RD', true);

-- Lists --------------------------------------------------------------------

create table admin_lanrivan.TRASAPENEZ (ID serial primary key, KLIC text unique not null, NAZEV text, AKTIVNI boolean);
create view admin_lanrivan.TRASAPENEZ_V as select KLIC, NAZEV, AKTIVNI from admin_lanrivan.TRASAPENEZ;
insert into admin_lanrivan.TRASAPENEZ (KLIC, NAZEV, AKTIVNI) values
  ('HOT', 'Hotovost', true), ('KARTA', 'Platební karta', true), ('STRAV', 'Stravenky', true),
  ('POUKAZ', 'Dárkový poukaz', true), ('ZALOHA', 'Záloha', false);

create table admin_lanrivan.SKUPINA (ID serial primary key, KLIC text unique not null, NAZEV text, ZAKAZNIK boolean not null);
create view admin_lanrivan.SKUPINA_V as select KLIC, NAZEV, ZAKAZNIK from admin_lanrivan.SKUPINA;
insert into admin_lanrivan.SKUPINA (KLIC, NAZEV, ZAKAZNIK) values
  ('STALI', 'Stálí zákazníci', true), ('FIRMY', 'Firemní zákazníci', true), ('DODAV', 'Dodavatelé', false);

-- Number series ------------------------------------------------------------

create table admin_base.B_SEQUENCE (
  ID serial primary key, KEY text unique, NAME text unique not null, DESCRIPTION text,
  PREFIXSTR text, SUFFIXSTR text, FIRSTNR integer not null, MAXNR integer not null, DIGITS integer not null,
  ANNOTATION text, AUTOROTATE boolean not null default false,
  DBFLID integer references admin_config.C_DATABASE, LIMITTABLES text[]);
create view admin_base.B_SEQUENCE_V as
  select KEY, NAME, LIMITTABLES as _LIMITTABLES from admin_base.B_SEQUENCE;
insert into admin_base.B_SEQUENCE (KEY, NAME, FIRSTNR, MAXNR, DIGITS, LIMITTABLES) values
  ('UCTY', 'Účty', 1, 999999, 6, null),
  ('FAKTURY', 'Faktury', 1, 99999, 5, array['SEPTIMAPP\FAKTURA']);

create function admin_base.B_SEQUENCEInsert(a_NAME text, a_DESCRIPTION text, a_PREFIXSTR text, a_SUFFIXSTR text,
  a_FIRSTNR integer, a_MAXNR integer, a_DIGITS integer, a_ANNOTATION text, a_KEY text, a_AUTOROTATE boolean)
returns table (ID integer) language plpgsql as $$
#variable_conflict use_column
declare
  v_id integer;
begin
  if not admin_base.V_CHECKPermB('BASE', 'BASEPERM\SEQUENCEEDT', -1) then
    raise exception 'Nemáte oprávnění zakládat číselné řady.' using hint = '2009301';
  end if;
  if exists (select 1 from admin_base.B_SEQUENCE s where lower(s.NAME) = lower(a_NAME)) then
    raise exception 'Číselná řada s názvem „%“ už existuje.', a_NAME using hint = '2009303';
  end if;
  if exists (select 1 from admin_base.B_SEQUENCE s where lower(s.KEY) = lower(a_KEY)) then
    raise exception 'Číselná řada s klíčem „%“ už existuje.', a_KEY using hint = '2009326';
  end if;
  if a_FIRSTNR > a_MAXNR or a_DIGITS < 1 then
    raise exception 'Neplatný rozsah nebo počet míst číselné řady.' using hint = '2009310';
  end if;
  insert into admin_base.B_SEQUENCE as s (KEY, NAME, DESCRIPTION, PREFIXSTR, SUFFIXSTR, FIRSTNR, MAXNR, DIGITS, ANNOTATION, AUTOROTATE)
  values (a_KEY, a_NAME, a_DESCRIPTION, a_PREFIXSTR, a_SUFFIXSTR, a_FIRSTNR, a_MAXNR, a_DIGITS, a_ANNOTATION, coalesce(a_AUTOROTATE, false))
  returning s.ID into v_id;
  return query select v_id;
end $$;

-- Parameter store ----------------------------------------------------------

create table admin_lanrivan.P_PARAMDEF (
  PADIID serial primary key,
  KLIC text unique not null,  -- full key, e.g. EETCZ\URL
  SEKCE text not null,        -- EETCZ or EETCZPOKL
  KLIC2 text not null);       -- URL
insert into admin_lanrivan.P_PARAMDEF (KLIC, SEKCE, KLIC2)
select s || '\' || k, s, k
from (values
  ('EETCZ', 'CERTIFIKAT'), ('EETCZ', 'PRIVATNIKLIC'), ('EETCZ', 'EIC'), ('EETCZ', 'URL'), ('EETCZ', 'IDJEDNOTKY'),
  ('EETCZ', 'STAV'), ('EETCZ', 'PLATBAKONTO'), ('EETCZ', 'SKUPZAKPLATBAKONTO'), ('EETCZ', 'NEEVIDTRASYPENEZ'),
  ('EETCZ', 'TRASYPENEZNASLCERPANI'), ('EETCZ', 'RECEPTNASLCERPANI'), ('EETCZ', 'IDENTCISELRADAFISKALUCTY'),
  ('EETCZ', 'IDENTCISELRADANEFISKALUCTY'), ('EETCZ', 'UCTYVEN'), ('EETCZ', 'POVERENIVICEPOPL'), ('EETCZ', 'EICPOVERUJICIHO'),
  ('EETCZ', 'INTERVALODESILANIDATNAPOZADI'), ('EETCZ', 'LIMITUPOZORNENINEODESLANADATA'),
  ('EETCZPOKL', 'CERTIFIKAT'), ('EETCZPOKL', 'PRIVATNIKLIC')) v(s, k);

create table admin_lanrivan.P_PARAMETRY (
  PARMID serial primary key, NAZEV text not null, GLOBALNI boolean not null, ACTIVE boolean not null default true);
create view admin_lanrivan.P_GLOBPARAMS as
  select PARMID, ACTIVE from admin_lanrivan.P_PARAMETRY where GLOBALNI;
insert into admin_lanrivan.P_PARAMETRY (PARMID, NAZEV, GLOBALNI, ACTIVE) values
  (1, 'Globální parametry', true, true),
  (2, 'Pokladna 1 – bar', false, true),
  (3, 'Pokladna 2 – terasa', false, true);
alter sequence admin_lanrivan.p_parametry_parmid_seq restart with 4;

create table admin_lanrivan.P_PARAMETRYITEM (
  PARMID integer references admin_lanrivan.P_PARAMETRY, PADIID integer references admin_lanrivan.P_PARAMDEF,
  HODNOTA text, primary key (PARMID, PADIID));

-- Encryption of EETCZ\PRIVATNIKLIC
create table admin_config.C_TAJEMSTVI (KLIC text not null);
insert into admin_config.C_TAJEMSTVI values (encode(gen_random_bytes(24), 'hex'));

create function admin_lanrivan.P_PARAMETRYITEM_SIFROVAT() returns trigger language plpgsql as $$
begin
  if coalesce(new.HODNOTA, '') <> '' and not starts_with(new.HODNOTA, '-----BEGIN PGP MESSAGE-----')
     and exists (select 1 from admin_lanrivan.P_PARAMDEF d where d.PADIID = new.PADIID and d.KLIC = 'EETCZ\PRIVATNIKLIC') then
    new.HODNOTA := armor(pgp_sym_encrypt(new.HODNOTA, (select t.KLIC from admin_config.C_TAJEMSTVI t limit 1)));
  end if;
  return new;
end $$;
create trigger P_PARAMETRYITEM_SIFROVAT before insert or update on admin_lanrivan.P_PARAMETRYITEM
  for each row execute function admin_lanrivan.P_PARAMETRYITEM_SIFROVAT();

create function admin_lanrivan.P_ROZSIFROVATELNY(a_HODNOTA text) returns boolean language plpgsql as $$
begin
  if coalesce(a_HODNOTA, '') = '' then
    return null;
  end if;
  perform pgp_sym_decrypt(dearmor(a_HODNOTA), (select t.KLIC from admin_config.C_TAJEMSTVI t limit 1));
  return true;
exception when others then
  return false;
end $$;

insert into admin_lanrivan.P_PARAMETRYITEM (PARMID, PADIID, HODNOTA)
select p, d.PADIID, h
from (values
  (1, 'EETCZ\STAV', '0'),
  (1, 'EETCZ\PLATBAKONTO', '1'),
  (1, 'EETCZ\INTERVALODESILANIDATNAPOZADI', '10'),
  (1, 'EETCZ\UCTYVEN', '0'),
  (2, 'EETCZPOKL\CERTIFIKAT', 'starý certifikát pokladny')) v(p, k, h)
join admin_lanrivan.P_PARAMDEF d on d.KLIC = v.k;

create table admin_base.B_PLUGINACTIVE (PLUGIN text primary key, ACTIVATED boolean not null, CONFIG jsonb);
insert into admin_base.B_PLUGINACTIVE values ('EETCZ', false, '{"includeTips": false, "clientApp": "Kasa 4.2"}');

-- The configuration function -----------------------------------------------

create function admin_lanrivan.P_SPZ_EET_STAV() returns jsonb language sql stable as $$
  select jsonb_build_object(
    'globalparmid', (select g.PARMID from admin_lanrivan.P_GLOBPARAMS g where g.ACTIVE order by g.PARMID limit 1),
    'hodnoty', (select coalesce(jsonb_agg(jsonb_build_object(
                  'parmid', i.PARMID, 'klic', d.KLIC, 'hodnota', i.HODNOTA,
                  'rozsifrovatelny', case when d.KLIC = 'EETCZ\PRIVATNIKLIC' then admin_lanrivan.P_ROZSIFROVATELNY(i.HODNOTA) end)
                  order by i.PARMID, d.KLIC), '[]'::jsonb)
                from admin_lanrivan.P_PARAMETRYITEM i join admin_lanrivan.P_PARAMDEF d on d.PADIID = i.PADIID),
    'sady', (select coalesce(jsonb_agg(jsonb_build_object('parmid', p.PARMID, 'nazev', p.NAZEV, 'globalni', p.GLOBALNI)
               order by p.NAZEV), '[]'::jsonb) from admin_lanrivan.P_PARAMETRY p),
    'plugin', (select jsonb_build_object('aktivni', b.ACTIVATED, 'konfigurace', b.CONFIG::text)
               from admin_base.B_PLUGINACTIVE b where b.PLUGIN = 'EETCZ'),
    'znameklice', (select coalesce(jsonb_agg(d.KLIC2 order by d.KLIC2), '[]'::jsonb)
                   from admin_lanrivan.P_PARAMDEF d where d.SEKCE = 'EETCZ'),
    'trasypenez', (select coalesce(jsonb_agg(jsonb_build_object('id', t.ID, 'klic', t.KLIC, 'nazev', t.NAZEV)
                     order by t.NAZEV), '[]'::jsonb)
                   from admin_lanrivan.TRASAPENEZ t where coalesce(t.AKTIVNI, true)),
    'skupinyzakazniku', (select coalesce(jsonb_agg(jsonb_build_object('id', s.ID, 'klic', s.KLIC, 'nazev', s.NAZEV)
                           order by s.NAZEV), '[]'::jsonb)
                         from admin_lanrivan.SKUPINA s where s.ZAKAZNIK),
    'rady', (select coalesce(jsonb_agg(jsonb_build_object('seqnid', q.ID, 'key', q.KEY, 'name', q.NAME, 'dbflid', q.DBFLID)
               order by q.NAME), '[]'::jsonb)
             from admin_base.B_SEQUENCE q
             where q.LIMITTABLES is null or 'SEPTIMAPP\OTEVUCET' = any (q.LIMITTABLES)),
    'databaze', (select coalesce(jsonb_agg(jsonb_build_object('dbflid', c.DBFLID, 'key', c.KEY, 'name', c.NAME,
                   'dbname', c.DBNAME, 'active', c.ACTIVE, 'type', c.DBTYPE) order by c.DBTYPE, c.DBNAME), '[]'::jsonb)
                 from admin_config.C_DATABASE c),
    'pripojeno', current_database())
$$;

-- Checks one input row (paramdefitem and masterid) and gives its definition and its set (the global one by default).
create function admin_lanrivan.P_SPZ_EET_RADEK(a_RADEK jsonb, a_GLOB integer, out o_PADIID integer, out o_PARMID integer)
language plpgsql as $$
declare
  v_klic text := a_RADEK ->> 'paramdefitem';
begin
  if v_klic is null or not (starts_with(upper(v_klic), 'EETCZ\') or starts_with(upper(v_klic), 'EETCZPOKL\')) then
    raise exception 'Parametr „%“ nepatří k EET.', v_klic using hint = '97033';
  end if;
  select d.PADIID into o_PADIID from admin_lanrivan.P_PARAMDEF d where upper(d.KLIC) = upper(v_klic);
  if o_PADIID is null then
    raise exception 'Parametr „%“ není definován.', v_klic using hint = '97036';
  end if;
  o_PARMID := coalesce((a_RADEK ->> 'masterid')::integer, a_GLOB);
  if not exists (select 1 from admin_lanrivan.P_PARAMETRY p where p.PARMID = o_PARMID) then
    raise exception 'Sada parametrů % neexistuje.', o_PARMID using hint = '97037';
  end if;
end $$;

create function admin_lanrivan.P_SPZ_EET_PARAM(a_VSTUPCONFIGAPP jsonb, a_TEXT text) returns jsonb language plpgsql as $$
declare
  v_glob integer;
  v_e jsonb;
  v_klic text;
  v_padiid integer;
  v_parmid integer;
  v_key text;
  v_name text;
  v_n integer;
  v_cfg jsonb;
  v_akt boolean;
  v_x text;
begin
  if not admin_lanrivan.V_CHECKPerm('SEPTIMAPP', 'FIN\TRZBYSELALL', -1) then
    raise exception 'Nemáte oprávnění k nastavení EET.' using hint = '2100401';
  end if;
  if a_VSTUPCONFIGAPP is null then
    return admin_lanrivan.P_SPZ_EET_STAV();
  end if;

  if exists (select 1 from admin_config.C_DATABASE c
             where c.DBNAME = current_database() and c.DBTYPE = 'RD' and coalesce(c.ACTIVE, true)) then
    raise exception 'Nastavení EET nelze ukládat v databázi pobočky, ukládá se v centrále.' using hint = '97032';
  end if;
  if jsonb_typeof(a_VSTUPCONFIGAPP) <> 'object'
     or exists (select 1 from jsonb_object_keys(a_VSTUPCONFIGAPP) k where k not in ('p_parametryitem', 'b_sequence', 'b_pluginactive'))
     or jsonb_typeof(coalesce(a_VSTUPCONFIGAPP -> 'p_parametryitem', '[]')) <> 'array'
     or jsonb_typeof(coalesce(a_VSTUPCONFIGAPP -> 'b_sequence', '[]')) <> 'array'
     or jsonb_typeof(coalesce(a_VSTUPCONFIGAPP -> 'b_pluginactive', '{}')) <> 'object' then
    raise exception 'Neplatný vstup nastavení EET.' using hint = '97040';
  end if;
  select g.PARMID into v_glob from admin_lanrivan.P_GLOBPARAMS g where g.ACTIVE order by g.PARMID limit 1;
  if v_glob is null then
    raise exception 'Chybí aktivní sada globálních parametrů.' using hint = '97037';
  end if;

  -- number series
  for v_e in select * from jsonb_array_elements(coalesce(a_VSTUPCONFIGAPP -> 'b_sequence', '[]')) loop
    v_klic := v_e ->> 'paramdefitem';
    select * into v_padiid, v_parmid from admin_lanrivan.P_SPZ_EET_RADEK(v_e, v_glob);
    if exists (select 1 from jsonb_array_elements(coalesce(a_VSTUPCONFIGAPP -> 'p_parametryitem', '[]')) p
               where upper(p ->> 'paramdefitem') = upper(v_klic)) then
      raise exception 'Parametr „%“ je zároveň mezi řadami i hodnotami.', v_klic using hint = '97039';
    end if;
    if coalesce(v_e ->> 'name', '') = '' or (v_e ->> 'firstnr')::integer > (v_e ->> 'maxnr')::integer
       or (v_e ->> 'digits')::integer < 1 then
      raise exception 'Neplatná číselná řada pro parametr „%“.', v_klic using hint = '97038';
    end if;
    v_n := 1;
    loop
      v_key := coalesce(v_e ->> 'key', 'EETSEQ') || case when v_n > 1 then v_n::text else '' end;
      v_name := (v_e ->> 'name') || case when v_n > 1 then ' ' || v_n else '' end;
      exit when not exists (select 1 from admin_base.B_SEQUENCE s
                            where lower(s.KEY) = lower(v_key) or lower(s.NAME) = lower(v_name));
      v_n := v_n + 1;
    end loop;
    insert into admin_base.B_SEQUENCE (KEY, NAME, DESCRIPTION, FIRSTNR, MAXNR, DIGITS)
    values (v_key, v_name, v_e ->> 'description', (v_e ->> 'firstnr')::integer, (v_e ->> 'maxnr')::integer,
            (v_e ->> 'digits')::integer);
    insert into admin_lanrivan.P_PARAMETRYITEM (PARMID, PADIID, HODNOTA) values (v_parmid, v_padiid, v_key)
    on conflict (PARMID, PADIID) do update set HODNOTA = excluded.HODNOTA;
  end loop;

  -- parameter values
  for v_e in select * from jsonb_array_elements(coalesce(a_VSTUPCONFIGAPP -> 'p_parametryitem', '[]')) loop
    v_klic := v_e ->> 'paramdefitem';
    select * into v_padiid, v_parmid from admin_lanrivan.P_SPZ_EET_RADEK(v_e, v_glob);
    if jsonb_typeof(v_e -> 'value') is distinct from 'string' then
      raise exception 'Hodnota parametru „%“ musí být text.', v_klic using hint = '97038';
    end if;
    if v_e ->> 'value' = '' then
      delete from admin_lanrivan.P_PARAMETRYITEM i where i.PARMID = v_parmid and i.PADIID = v_padiid;
    else
      insert into admin_lanrivan.P_PARAMETRYITEM (PARMID, PADIID, HODNOTA)
      values (v_parmid, v_padiid, v_e ->> 'value')
      on conflict (PARMID, PADIID) do update set HODNOTA = excluded.HODNOTA;
    end if;
  end loop;

  -- plugin
  if a_VSTUPCONFIGAPP ? 'b_pluginactive' then
    v_cfg := coalesce(a_VSTUPCONFIGAPP -> 'b_pluginactive' -> 'config', '{}');
    if jsonb_typeof(v_cfg) <> 'object' then
      raise exception 'Konfigurace pluginu EET musí být objekt.' using hint = '97034';
    end if;
    select k into v_x from jsonb_object_keys(v_cfg) k
    where k not in ('includeTips', 'sendingSide', 'unsentLoopInterval', 'activeFrom') limit 1;
    if v_x is not null then
      raise exception 'Neznámá položka konfigurace pluginu EET: „%“.', v_x using hint = '97034';
    end if;
    v_akt := (a_VSTUPCONFIGAPP -> 'b_pluginactive' ->> 'activated')::boolean;
    if v_akt = false and exists (select 1 from admin_base.B_PLUGINACTIVE b where b.PLUGIN = 'EETCZ' and b.ACTIVATED) then
      raise exception 'Aktivní plugin EET nelze vypnout.' using hint = '97035';
    end if;
    update admin_base.B_PLUGINACTIVE b
    set CONFIG = coalesce(b.CONFIG, '{}') || v_cfg, ACTIVATED = b.ACTIVATED or coalesce(v_akt, false)
    where b.PLUGIN = 'EETCZ';
  end if;

  return admin_lanrivan.P_SPZ_EET_STAV();
end $$;
