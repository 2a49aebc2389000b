-- weldaZa: skrypt instalacji bazy (Windows-1250).
-- Wykonuje go InstalacjaBazy.Utworz w nowej bazie (latin1, sql_mode=''), polecenie po poleceniu.
-- Ten sam plik jest wbudowany w weldaZa.Core jako wzorzec struktury Schemat.sql (AktualizacjaBazy):
-- czytane s¹ z niego tylko bloki CREATE TABLE, wiêc ka¿dy koñczy siê nawiasem w osobnym wierszu.

-- ------------------------------------------------------------------ struktura

CREATE TABLE `alsah` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `imie` varchar(30) NOT NULL DEFAULT '',
  `nazwisko` varchar(30) NOT NULL DEFAULT '',
  `haslo` varchar(20) NOT NULL DEFAULT '',
  `prawa` varchar(10) NOT NULL DEFAULT '',
  `perm_prac` varchar(20) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `nazwisko` (`nazwisko`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `cennik` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `grupa` varchar(4) NOT NULL DEFAULT '',
  `oddnia` date NOT NULL DEFAULT '1900-01-01',
  `dodnia` date NOT NULL DEFAULT '1900-01-01',
  `inne` varchar(10) NOT NULL DEFAULT '1',
  `rodzaj1` int(11) NOT NULL DEFAULT 1,
  `rodzaj2` int(11) NOT NULL DEFAULT 1,
  `rodzaj3` int(11) NOT NULL DEFAULT 1,
  `rodzaj4` int(11) NOT NULL DEFAULT 1,
  `rodzaj5` int(11) NOT NULL DEFAULT 1,
  `rodzaj6` int(11) NOT NULL DEFAULT 1,
  `rodzaj7` int(11) NOT NULL DEFAULT 1,
  `upust1` decimal(10,2) NOT NULL DEFAULT 0.00,
  `upust2` decimal(10,2) NOT NULL DEFAULT 0.00,
  `upust3` decimal(10,2) NOT NULL DEFAULT 0.00,
  `upust4` decimal(10,2) NOT NULL DEFAULT 0.00,
  `upust5` decimal(10,2) NOT NULL DEFAULT 0.00,
  `upust6` decimal(10,2) NOT NULL DEFAULT 0.00,
  `upust7` decimal(10,2) NOT NULL DEFAULT 0.00,
  PRIMARY KEY (`id`),
  KEY `grupa` (`grupa`,`oddnia`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `dokseth` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `nazwa` varchar(40) NOT NULL DEFAULT '',
  `symbol` varchar(10) NOT NULL DEFAULT '',
  `numer` int(11) NOT NULL DEFAULT 0,
  `korekta` char(1) NOT NULL DEFAULT '0',
  `fiskal` char(1) NOT NULL DEFAULT '0',
  `zakup` char(1) NOT NULL DEFAULT '0',
  `wymaganip` char(1) NOT NULL DEFAULT '0',
  `wzor` varchar(30) NOT NULL DEFAULT '',
  `wspolne_id` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `dokument` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `sdow` varchar(40) NOT NULL DEFAULT '',
  `typ` int(11) NOT NULL DEFAULT 0,
  `kod` int(11) NOT NULL DEFAULT 0,
  `data` date NOT NULL DEFAULT '1900-01-01',
  `czas` char(5) NOT NULL DEFAULT '',
  `termin` date NOT NULL DEFAULT '1900-01-01',
  `datasp` date NOT NULL DEFAULT '1900-01-01',
  `dataorig` date NOT NULL DEFAULT '1900-01-01',
  `nrorig` varchar(40) NOT NULL DEFAULT '',
  `idk` int(11) NOT NULL DEFAULT 0,
  `spzaplaty` char(1) NOT NULL DEFAULT 'G',
  `kwota` decimal(12,2) NOT NULL DEFAULT 0.00,
  `zaplata` decimal(12,2) NOT NULL DEFAULT 0.00,
  `przedplata` decimal(12,2) NOT NULL DEFAULT 0.00,
  `prac` int(11) NOT NULL DEFAULT 0,
  `bra` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brb` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brc` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brd` decimal(12,2) NOT NULL DEFAULT 0.00,
  `bre` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brf` decimal(12,2) NOT NULL DEFAULT 0.00,
  `br0` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brz` decimal(12,2) NOT NULL DEFAULT 0.00,
  `dopisy1` varchar(250) NOT NULL DEFAULT '',
  `dopisy2` varchar(250) NOT NULL DEFAULT '',
  `idf` int(11) NOT NULL DEFAULT 0,
  `dokument` varchar(40) NOT NULL DEFAULT '',
  `dowod` varchar(20) NOT NULL DEFAULT '',
  `statpdf` char(1) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `data` (`data`),
  KEY `kod` (`kod`),
  KEY `sdow` (`sdow`),
  KEY `typ` (`typ`),
  KEY `idf` (`idf`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `faktury` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `nrprac` int(11) NOT NULL DEFAULT 0,
  `data` date NOT NULL DEFAULT '1900-01-01',
  `termin` date NOT NULL DEFAULT '1900-01-01',
  `kod` int(11) NOT NULL DEFAULT 0,
  `dokument` varchar(40) NOT NULL DEFAULT '',
  `kwota` decimal(12,2) NOT NULL DEFAULT 0.00,
  `kwotan` decimal(12,2) NOT NULL DEFAULT 0.00,
  `vat` decimal(12,2) NOT NULL DEFAULT 0.00,
  `opis` varchar(250) NOT NULL DEFAULT '',
  `typ` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `data` (`data`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `obroty` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idd` int(11) NOT NULL DEFAULT 0,
  `ind_typ` varchar(6) NOT NULL DEFAULT '',
  `usluga` varchar(60) NOT NULL DEFAULT '',
  `ilosc` decimal(10,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(10,2) NOT NULL DEFAULT 0.00,
  `upust` decimal(5,2) NOT NULL DEFAULT 0.00,
  `cena1` decimal(10,2) NOT NULL DEFAULT 0.00,
  `idt` int(11) NOT NULL DEFAULT 0,
  `magazyn` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `idd` (`idd`),
  KEY `ind_typ` (`ind_typ`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `panstwa` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `nazwa` varchar(40) NOT NULL DEFAULT '',
  `nazwa_skr` varchar(5) NOT NULL DEFAULT '',
  `nr_kier` varchar(6) NOT NULL DEFAULT '',
  `waluta` varchar(5) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `pokojowe_osoby` (
  `id` int(11) NOT NULL,
  `pin` varchar(64) NOT NULL DEFAULT '',
  `aktywna` tinyint(4) NOT NULL DEFAULT 1,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `pokojowe_praca` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `data` date NOT NULL,
  `pokoj_id` int(11) NOT NULL,
  `pokojowa_id` int(11) NOT NULL,
  `rodzaj` char(1) NOT NULL DEFAULT 'B',
  `poczatek` datetime DEFAULT NULL,
  `koniec` datetime DEFAULT NULL,
  PRIMARY KEY (`id`),
  KEY `ix_data` (`data`),
  KEY `ix_pokojowa` (`pokojowa_id`,`data`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `pokojowe_przydzial` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `data` date NOT NULL,
  `pokoj_id` int(11) NOT NULL,
  `pokojowa_id` int(11) NOT NULL,
  `kolejnosc` int(11) NOT NULL DEFAULT 0,
  `prac` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `ix_data` (`data`,`pokoj_id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `pokojowe_zgloszenia` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `data` datetime NOT NULL,
  `pokoj_id` int(11) NOT NULL DEFAULT 0,
  `pokojowa_id` int(11) NOT NULL DEFAULT 0,
  `rodzaj` char(1) NOT NULL DEFAULT 'U',
  `opis` text DEFAULT NULL,
  `status` tinyint(4) NOT NULL DEFAULT 0,
  `data_zalatwienia` datetime DEFAULT NULL,
  `zalatwil` int(11) NOT NULL DEFAULT 0,
  `odpowiedz` varchar(250) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `ix_status` (`status`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `raport` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `dokument_id` int(11) NOT NULL DEFAULT 999999,
  `kod` int(11) NOT NULL DEFAULT 0,
  `nr` varchar(32) NOT NULL DEFAULT '',
  `data` date NOT NULL DEFAULT '1900-01-01',
  `kwota` decimal(12,2) NOT NULL DEFAULT 0.00,
  `rodzaj` char(1) NOT NULL DEFAULT 'G',
  `cynk` varchar(100) NOT NULL DEFAULT '',
  `nrrap` int(11) NOT NULL DEFAULT 0,
  `nrpoz` int(11) NOT NULL DEFAULT 0,
  `prac` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `dokument_id` (`dokument_id`),
  KEY `nrrap` (`nrrap`),
  KEY `data` (`data`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `rezerwacje` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `pokoj_id` int(11) NOT NULL DEFAULT 0,
  `rodzaj` char(1) NOT NULL DEFAULT 'R',
  `gosc_id` int(11) NOT NULL DEFAULT 0,
  `platnik_id` int(11) NOT NULL DEFAULT 0,
  `cena` decimal(10,2) NOT NULL DEFAULT 0.00,
  `data` date NOT NULL DEFAULT '1900-01-01',
  `godzina` char(4) NOT NULL DEFAULT '',
  `ilosc_dni` int(11) NOT NULL DEFAULT 1,
  `rezdodnia` date NOT NULL DEFAULT '1900-01-01',
  `rezdogodz` char(4) NOT NULL DEFAULT '',
  `potwierdzdata` date NOT NULL DEFAULT '1900-01-01',
  `potwierdzgodz` char(4) NOT NULL DEFAULT '9999',
  `rekasy` int(11) NOT NULL DEFAULT 0,
  `idem` int(11) NOT NULL DEFAULT 0,
  `idemp` int(11) NOT NULL DEFAULT 0,
  `typrezerwacji` varchar(30) NOT NULL DEFAULT '',
  `sniadanie` char(1) NOT NULL DEFAULT '0',
  `rezinfo` varchar(250) NOT NULL DEFAULT '',
  `zajety` char(1) NOT NULL DEFAULT '',
  `idr` int(11) NOT NULL DEFAULT 0,
  `gwarantowana` tinyint(4) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `pokoj_id` (`pokoj_id`,`data`),
  KEY `data` (`data`),
  KEY `gosc_id` (`gosc_id`),
  KEY `platnik_id` (`platnik_id`),
  KEY `idem` (`idem`),
  KEY `idr` (`idr`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `rezgrup` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idk` int(11) NOT NULL DEFAULT 0,
  `opis` varchar(100) NOT NULL DEFAULT '',
  `data_zaloz` datetime DEFAULT NULL,
  `prac` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `slowodb` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `kto` varchar(40) NOT NULL DEFAULT '',
  `kto1` varchar(40) NOT NULL DEFAULT '',
  `kto2` varchar(40) NOT NULL DEFAULT '',
  `datau` date NOT NULL DEFAULT '1900-01-01',
  `miejsceu` varchar(30) NOT NULL DEFAULT '',
  `panstwo` varchar(40) NOT NULL DEFAULT '',
  `id_panstwa` int(11) NOT NULL DEFAULT 1,
  `miasto` varchar(30) NOT NULL DEFAULT '',
  `ulica` varchar(30) NOT NULL DEFAULT '',
  `kodpocz` varchar(6) NOT NULL DEFAULT '',
  `dowod` varchar(14) NOT NULL DEFAULT '',
  `nip` varchar(20) NOT NULL DEFAULT '',
  `telefon` varchar(30) NOT NULL DEFAULT '',
  `fax` varchar(30) NOT NULL DEFAULT '',
  `mail` varchar(100) NOT NULL DEFAULT '',
  `upust` int(11) NOT NULL DEFAULT 0,
  `grupa` varchar(4) NOT NULL DEFAULT '',
  `plec` char(1) NOT NULL DEFAULT 'M',
  `blokada` char(1) NOT NULL DEFAULT 'N',
  `opis` varchar(80) NOT NULL DEFAULT '',
  `typgoscia` varchar(30) NOT NULL DEFAULT '',
  `kodp` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `kto` (`kto`,`kto1`),
  KEY `nip` (`nip`),
  KEY `dowod` (`dowod`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `slpoko` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `pokoj` varchar(6) NOT NULL DEFAULT '',
  `typpok` varchar(4) NOT NULL DEFAULT '1',
  `grupap` varchar(4) NOT NULL DEFAULT '',
  `cena` decimal(10,2) NOT NULL DEFAULT 0.00,
  `cena1` decimal(10,2) NOT NULL DEFAULT 0.00,
  `cena2` decimal(10,2) NOT NULL DEFAULT 0.00,
  `innedane` varchar(70) NOT NULL DEFAULT '',
  `pietro` varchar(10) NOT NULL DEFAULT '',
  `budynek` varchar(10) NOT NULL DEFAULT '',
  `nrchip` bigint(20) NOT NULL DEFAULT 0,
  `xx10` char(1) NOT NULL DEFAULT '0',
  `xx11` char(1) NOT NULL DEFAULT '0',
  `xx12` char(1) NOT NULL DEFAULT '0',
  `xx13` char(1) NOT NULL DEFAULT '0',
  `xx14` char(1) NOT NULL DEFAULT '0',
  `xx15` char(1) NOT NULL DEFAULT '0',
  `xx16` char(1) NOT NULL DEFAULT '0',
  `xx17` char(1) NOT NULL DEFAULT '0',
  `xx18` char(1) NOT NULL DEFAULT '0',
  `xx19` char(1) NOT NULL DEFAULT '0',
  PRIMARY KEY (`id`),
  KEY `pokoj` (`pokoj`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `slusl` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `ind_typ` varchar(6) NOT NULL DEFAULT '',
  `nazwa` varchar(40) NOT NULL DEFAULT '',
  `cena` decimal(10,2) NOT NULL DEFAULT 0.00,
  `vat` char(1) NOT NULL DEFAULT 'A',
  `pkwiu` varchar(15) NOT NULL DEFAULT '',
  `jm` varchar(10) NOT NULL DEFAULT 'szt',
  `grupa` varchar(6) NOT NULL DEFAULT '',
  `pasek` varchar(30) NOT NULL DEFAULT '',
  `dopisek` varchar(60) NOT NULL DEFAULT '',
  `gastro` char(1) NOT NULL DEFAULT '0',
  `blokada` char(1) NOT NULL DEFAULT '0',
  PRIMARY KEY (`id`),
  KEY `ind_typ` (`ind_typ`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `startmag` (
  `pomeg` int(11) NOT NULL,
  `tresc` varchar(250) NOT NULL DEFAULT '',
  `jaka` varchar(250) NOT NULL DEFAULT '',
  `nrtpor` varchar(20) NOT NULL DEFAULT '',
  PRIMARY KEY (`pomeg`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `stkasy` (
  `nrrap` int(11) NOT NULL DEFAULT 1,
  `stkasy` decimal(12,2) NOT NULL DEFAULT 0.00,
  `stkasyp` decimal(12,2) NOT NULL DEFAULT 0.00,
  `nkp` int(11) NOT NULL DEFAULT 0,
  `nkw` int(11) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `syslog` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idr` int(11) NOT NULL DEFAULT 0,
  `idpo` int(11) NOT NULL DEFAULT 0,
  `idp` int(11) NOT NULL DEFAULT 0,
  `data` datetime DEFAULT NULL,
  `kto` varchar(10) NOT NULL DEFAULT '',
  `co` int(11) NOT NULL DEFAULT 0,
  `objaw` varchar(250) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `idr` (`idr`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `usermenu` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `program` varchar(20) NOT NULL DEFAULT '',
  `nrprac` varchar(10) NOT NULL DEFAULT '',
  `data` datetime DEFAULT NULL,
  `procedura` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `uslczeka` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `pokoj_id` int(11) NOT NULL DEFAULT 0,
  `gosc` int(11) NOT NULL DEFAULT 0,
  `usluga_id` int(11) NOT NULL DEFAULT 0,
  `nazwa` varchar(60) NOT NULL DEFAULT '',
  `ilosc` decimal(10,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(10,2) NOT NULL DEFAULT 0.00,
  `upust` decimal(5,2) NOT NULL DEFAULT 0.00,
  `data` date NOT NULL DEFAULT '1900-01-01',
  `godzina` char(5) NOT NULL DEFAULT '',
  `prac` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `pokoj_id` (`pokoj_id`),
  KEY `gosc` (`gosc`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

-- ------------------------------------------------------------------ dane pocz¹tkowe

-- administrator (login admin, has³o 1234): edycja (1), wszystkie uprawnienia 4-9 i 11, bez blokady 10
INSERT INTO `alsah` (`id`, `imie`, `nazwisko`, `haslo`, `prawa`, `perm_prac`) VALUES
(1, 'Administrator', 'admin', '1234', '', '11111111101');

INSERT INTO `panstwa` (`id`, `nazwa`, `nazwa_skr`, `nr_kier`, `waluta`) VALUES
(1, 'Polska', 'PL', '48', 'PLN'),
(2, 'Niemcy', 'DE', '49', 'EUR'),
(3, 'Czechy', 'CZ', '420', 'CZK'),
(4, 'S³owacja', 'SK', '421', 'EUR'),
(5, 'Litwa', 'LT', '370', 'EUR'),
(6, 'Ukraina', 'UA', '380', 'UAH'),
(7, 'Wielka Brytania', 'GB', '44', 'GBP'),
(8, 'Francja', 'FR', '33', 'EUR'),
(9, 'W³ochy', 'IT', '39', 'EUR'),
(10, 'Stany Zjednoczone', 'US', '1', 'USD');

-- p³atnik nr 1: domyœlny p³atnik szybkiego paragonu
INSERT INTO `slowodb` (`id`, `kto`, `kto1`, `panstwo`, `id_panstwa`, `plec`, `blokada`) VALUES
(1, 'Klient detaliczny', '', 'Polska', 1, 'F', 'N');

INSERT INTO `slusl` (`id`, `ind_typ`, `nazwa`, `cena`, `vat`, `pkwiu`, `jm`, `grupa`, `gastro`, `blokada`) VALUES
(1, 'POKÓJ', 'Nocleg', 0.00, 'B', '55.10.10.0', 'doba', '', '0', '0'),
(2, 'OPLKLM', 'Op³ata klimatyczna', 0.00, 'Z', '', 'os.', '', '0', '0'),
(3, 'ZALICA', 'Zwrot zaliczki', 0.00, 'A', '', 'szt', '', '0', '0'),
(4, 'ZALICB', 'Zwrot zaliczki', 0.00, 'B', '', 'szt', '', '0', '0'),
(5, 'ZALICC', 'Zwrot zaliczki', 0.00, 'C', '', 'szt', '', '0', '0');

-- rodzaje dokumentów: fiskal 1 = paragon fiskalny; zakup 2 = faktura zbiorcza; pusty wzór = numer/SYMBOL
INSERT INTO `dokseth` (`id`, `nazwa`, `symbol`, `numer`, `korekta`, `fiskal`, `zakup`, `wymaganip`, `wzor`, `wspolne_id`) VALUES
(1, 'Paragon', 'PA', 0, '0', '1', '0', '0', '', 0),
(2, 'Faktura VAT', 'FV', 0, '0', '0', '0', '0', '', 0),
(3, 'Faktura koryguj¹ca', 'FK', 0, '1', '0', '0', '0', '', 0),
(4, 'Faktura zbiorcza', 'FZB', 0, '0', '0', '2', '0', '', 0);

INSERT INTO `stkasy` (`nrrap`, `stkasy`, `stkasyp`, `nkp`, `nkw`) VALUES (1, 0.00, 0.00, 0, 0);

-- parametry (startmag): formy p³atnoœci 25001..., stawki VAT A-F po 5 znaków (111111),
-- pary "stawka programu, litera drukarki" (111112), flagi rozliczeñ (500000), dane firmy (403001...403013)
INSERT INTO `startmag` (`pomeg`, `tresc`, `jaka`, `nrtpor`) VALUES
(25001, 'G - Gotówka', '', ''),
(25002, 'K - Karta p³atnicza', '', ''),
(25003, 'C - Czek', '', ''),
(25004, 'P - Przelew', '', ''),
(111111, '23.0008.0005.0000.0000.0000.00', 'stawki VAT A-F', ''),
(111112, 'AABBCCDDEDFD0DZE', 'stawki drukarki fiskalnej', ''),
(500000, '00000000000000000000', 'flagi rozliczeñ', ''),
(403001, 'Wiersz 1 (nazwa)', 'Hotel', ''),
(403002, 'Wiersz 2', '', ''),
(403003, 'Wiersz 3 (ulica)', 'ul. G³ówna 1', ''),
(403004, 'Wiersz 4 (kod, miasto)', '00-001 Warszawa', ''),
(403005, 'Wiersz 5', '', ''),
(403006, 'Wiersz 6', '', ''),
(403007, 'Wiersz 7', '', ''),
(403008, 'Wiersz 8', '', ''),
(403010, 'Telefon', '', ''),
(403011, 'e-mail', '', ''),
(403012, 'Bank / konto', '', ''),
(403013, 'NIP', '', '');

-- menu g³ówne (startmag) jak wbudowane menu domyœlne FormGlowna: pola 1001..., opcje 1000+pole*100+pozycja
-- z kodem procedury w nrtpor ('-' = kreska); dostêp w jaka: '1' na pozycji numeru pracownika – administrator (1)
INSERT INTO `startmag` (`pomeg`, `tresc`, `jaka`, `nrtpor`) VALUES
(1001, 'Recepcja', '', ''),
(1002, 'Raporty', '', ''),
(1003, 'Dokumenty', '', ''),
(1004, 'Kasa', '', ''),
(1005, 'S³owniki', '', ''),
(1006, 'Narzêdzia', '', ''),
(1007, 'Pomoc', '', ''),
(1101, 'Grafik', '1', '101'),
(1102, 'Pokojowe', '1', '9003'),
(1103, '-', '1', ''),
(1104, 'Zmiana pracownika', '1', '103'),
(1105, 'Koniec pracy', '1', '105'),
(1201, 'Przyjazdy', '1', '309'),
(1202, 'Wyjazdy', '1', '312'),
(1203, 'Goœcie w hotelu', '1', '317'),
(1204, 'Pokoje wolne', '1', '310'),
(1205, 'Ruch pokoi', '1', '311'),
(1206, 'Pokoje posprz¹tane', '1', '326'),
(1207, 'Ob³o¿enie pokoi', '1', '331'),
(1208, 'Œniadania', '1', '332'),
(1209, '-', '1', ''),
(1210, 'Wykaz goœci', '1', '308'),
(1211, 'Informacja o goœciu', '1', '319'),
(1212, 'Ksiêga meldunkowa', '1', '321'),
(1213, 'Raport GUS', '1', '315'),
(1214, '-', '1', ''),
(1215, 'Raport sprzeda¿y', '1', '316'),
(1216, 'Sprzeda¿ us³ug', '1', '318'),
(1217, 'Sprzeda¿ wg grup', '1', '320'),
(1218, 'Raport szczegó³owy', '1', '324'),
(1219, 'Formy p³atnoœci wg dni', '1', '313'),
(1220, '-', '1', ''),
(1221, 'Zap³aty do dokumentów', '1', '411'),
(1222, 'P³atnoœci nierozliczone', '1', '314'),
(1223, 'Pokoje niezap³acone', '1', '322'),
(1224, 'Us³ugi oczekuj¹ce', '1', '327'),
(1301, 'Rachunek za pokój', '1', '201'),
(1302, 'Rachunek za us³ugi', '1', '203'),
(1303, 'Szybki paragon', '1', '208'),
(1304, 'Dopisz us³ugê', '1', '202'),
(1305, '-', '1', ''),
(1306, 'Przegl¹d dokumentów', '1', '501'),
(1307, 'Przegl¹d faktur zbiorczych', '1', '112'),
(1401, 'Wp³aty / wyp³aty', '1', '409'),
(1402, 'Dop³aty do rachunków', '1', '408'),
(1403, '-', '1', ''),
(1404, 'Raport kasowy', '1', '404'),
(1405, 'Przedp³aty', '1', '406'),
(1406, '-', '1', ''),
(1407, 'Zamknij raport kasowy', '1', '407'),
(1501, 'Goœcie', '1', '503'),
(1502, 'Us³ugi', '1', '504'),
(1503, 'Pokoje', '1', '9001'),
(1504, 'Cennik', '1', '403'),
(1601, 'Edytor wydruków', '1', '9002'),
(1602, 'Drukarka fiskalna', '1', '9004'),
(1603, '-', '1', ''),
(1604, 'Parametry programu', '1', '706'),
(1605, 'Rodzaje dokumentów', '1', '705'),
(1606, 'S³ownik pañstw', '1', '505'),
(1607, '-', '1', ''),
(1608, 'Dodaj stanowisko', '1', '9006'),
(1609, 'Aktualizacja bazy', '1', '9005'),
(1610, 'Aktualizacja programu', '1', '9007'),
(1701, 'O programie', '1', '707');
