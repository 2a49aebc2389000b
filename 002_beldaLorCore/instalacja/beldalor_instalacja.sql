-- beldaLor: skrypt instalacji bazy (Windows-1250).
-- Wykonuje go InstalacjaBazy.Utworz w nowej bazie (latin1, sql_mode=''), polecenie po poleceniu.
-- Ten sam plik jest wbudowany w beldaLor.Core jako wzorzec struktury Schemat.sql (AktualizacjaBazy):
-- czytane s¹ z niego tylko bloki CREATE TABLE, wiêc ka¿dy koñczy siê nawiasem w osobnym wierszu.

-- ------------------------------------------------------------------ struktura

CREATE TABLE `alsah` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `nazwisko` varchar(30) NOT NULL DEFAULT '',
  `imie` varchar(30) NOT NULL DEFAULT '',
  `haslo` varchar(20) NOT NULL DEFAULT '',
  `prawa` char(1) NOT NULL DEFAULT '0',
  `grupa` int(11) NOT NULL DEFAULT 0,
  `startpotraw` int(11) NOT NULL DEFAULT 0,
  `czasomierz` int(11) NOT NULL DEFAULT 0,
  `filia1` varchar(10) NOT NULL DEFAULT '0',
  `perm_prac` varchar(50) NOT NULL DEFAULT '',
  `perm_stoliki` varchar(99) NOT NULL DEFAULT '',
  `perm_potrawy` varchar(99) NOT NULL DEFAULT '',
  `perm_slgos` varchar(50) NOT NULL DEFAULT '',
  `perm_slpot` varchar(50) NOT NULL DEFAULT '',
  `perm_slsur` varchar(50) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `haslo` (`haslo`),
  KEY `grupa` (`grupa`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `bonykeln` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `kto` int(11) NOT NULL DEFAULT 0,
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `objaw` varchar(100) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `kto` (`kto`,`data`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `bonykeln2` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idz` int(11) NOT NULL DEFAULT 0,
  `prac` int(11) NOT NULL DEFAULT 0,
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `ilosc` decimal(12,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(12,2) NOT NULL DEFAULT 0.00,
  `ind_typ` varchar(10) NOT NULL DEFAULT '',
  `nazwa` varchar(40) NOT NULL DEFAULT '',
  `magazyn` char(1) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `data` (`data`),
  KEY `idz` (`idz`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `dokseth` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `symbol` varchar(5) NOT NULL DEFAULT '',
  `nazwa` varchar(40) NOT NULL DEFAULT '',
  `numer` int(11) NOT NULL DEFAULT 0,
  `fiskal` char(1) NOT NULL DEFAULT '0',
  `koryg` char(1) NOT NULL DEFAULT '0',
  `zakup` char(1) NOT NULL DEFAULT '0',
  `wzor` varchar(30) NOT NULL DEFAULT '',
  `prior` int(11) NOT NULL DEFAULT 0,
  `filia` char(1) NOT NULL DEFAULT '0',
  `ksef` int(11) NOT NULL DEFAULT 0,
  `wspolne_id` int(11) NOT NULL DEFAULT 0,
  `drukarka1` int(11) NOT NULL DEFAULT 0,
  `drukarka2` int(11) NOT NULL DEFAULT 0,
  `drukarka3` int(11) NOT NULL DEFAULT 0,
  `wyd1` int(11) NOT NULL DEFAULT 0,
  `wyd2` int(11) NOT NULL DEFAULT 0,
  `wyd3` int(11) NOT NULL DEFAULT 0,
  `wyd1grup` int(11) NOT NULL DEFAULT 0,
  `wyd2grup` int(11) NOT NULL DEFAULT 0,
  `wyd3grup` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `symbol` (`symbol`,`filia`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `dokument` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `sdow` varchar(30) NOT NULL DEFAULT '',
  `typ` int(11) NOT NULL DEFAULT 0,
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `datasp` date NOT NULL DEFAULT '1900-01-01',
  `dataorig` date NOT NULL DEFAULT '1900-01-01',
  `nrorig` varchar(30) NOT NULL DEFAULT '',
  `prac` int(11) NOT NULL DEFAULT 0,
  `kod` int(11) NOT NULL DEFAULT 0,
  `kwota` decimal(12,2) NOT NULL DEFAULT 0.00,
  `zaplata` decimal(12,2) NOT NULL DEFAULT 0.00,
  `termin` date NOT NULL DEFAULT '1900-01-01',
  `spzaplaty` char(1) NOT NULL DEFAULT 'G',
  `wargas` decimal(12,2) NOT NULL DEFAULT 0.00,
  `kaucja` decimal(12,2) NOT NULL DEFAULT 0.00,
  `bra` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brb` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brc` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brd` decimal(12,2) NOT NULL DEFAULT 0.00,
  `bre` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brf` decimal(12,2) NOT NULL DEFAULT 0.00,
  `br0` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brz` decimal(12,2) NOT NULL DEFAULT 0.00,
  `osob` int(11) NOT NULL DEFAULT 0,
  `rola` char(1) NOT NULL DEFAULT 'S',
  `dopisy1` varchar(250) NOT NULL DEFAULT '',
  `stanowisko` int(11) NOT NULL DEFAULT 0,
  `filia` char(1) NOT NULL DEFAULT '0',
  `zafiskalizowany` int(11) NOT NULL DEFAULT 0,
  `impreza` int(11) NOT NULL DEFAULT 0,
  `idf` int(11) NOT NULL DEFAULT 0,
  `id_zal` int(11) NOT NULL DEFAULT 0,
  `stfz` char(1) NOT NULL DEFAULT '',
  `karta` decimal(12,2) NOT NULL DEFAULT 0.00,
  `przelew` decimal(12,2) NOT NULL DEFAULT 0.00,
  PRIMARY KEY (`id`),
  KEY `data` (`data`),
  KEY `kod` (`kod`),
  KEY `sdow` (`sdow`),
  KEY `idf` (`idf`),
  KEY `id_zal` (`id_zal`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `dokupz` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `sdow` varchar(30) NOT NULL DEFAULT '',
  `typ` int(11) NOT NULL DEFAULT 0,
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `czas` char(5) NOT NULL DEFAULT '',
  `datasp` date NOT NULL DEFAULT '1900-01-01',
  `dekret` varchar(20) NOT NULL DEFAULT '',
  `dokument` varchar(30) NOT NULL DEFAULT '',
  `prac` int(11) NOT NULL DEFAULT 0,
  `kod` int(11) NOT NULL DEFAULT 0,
  `kwota` decimal(12,2) NOT NULL DEFAULT 0.00,
  `wargas` decimal(12,2) NOT NULL DEFAULT 0.00,
  `bra` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brb` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brc` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brd` decimal(12,2) NOT NULL DEFAULT 0.00,
  `bre` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brf` decimal(12,2) NOT NULL DEFAULT 0.00,
  `br0` decimal(12,2) NOT NULL DEFAULT 0.00,
  `brz` decimal(12,2) NOT NULL DEFAULT 0.00,
  `va` decimal(12,2) NOT NULL DEFAULT 0.00,
  `vb` decimal(12,2) NOT NULL DEFAULT 0.00,
  `vc` decimal(12,2) NOT NULL DEFAULT 0.00,
  `vd` decimal(12,2) NOT NULL DEFAULT 0.00,
  `ve` decimal(12,2) NOT NULL DEFAULT 0.00,
  `termin` date NOT NULL DEFAULT '1900-01-01',
  `filia` char(1) NOT NULL DEFAULT '0',
  `spzaplaty` char(1) NOT NULL DEFAULT 'G',
  `zaplata` decimal(12,2) NOT NULL DEFAULT 0.00,
  PRIMARY KEY (`id`),
  KEY `data` (`data`),
  KEY `sdow` (`sdow`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `faktury` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `nrprac` varchar(10) NOT NULL DEFAULT '',
  `data` date NOT NULL DEFAULT '1900-01-01',
  `termin` date NOT NULL DEFAULT '1900-01-01',
  `kod` int(11) NOT NULL DEFAULT 0,
  `dokument` varchar(30) NOT NULL DEFAULT '',
  `kwota` decimal(12,2) NOT NULL DEFAULT 0.00,
  `kwotan` decimal(12,2) NOT NULL DEFAULT 0.00,
  `vat` decimal(12,2) NOT NULL DEFAULT 0.00,
  `zaplata` decimal(12,2) NOT NULL DEFAULT 0.00,
  `typ` int(11) NOT NULL DEFAULT 0,
  `opis` varchar(250) NOT NULL DEFAULT '',
  `status` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `data` (`data`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `gridy` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `inwent` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `ind_mat` varchar(10) NOT NULL DEFAULT '',
  `nazwasur` varchar(40) NOT NULL DEFAULT '',
  `magazyn` char(1) NOT NULL DEFAULT '',
  `stan` decimal(12,3) NOT NULL DEFAULT 0.000,
  PRIMARY KEY (`id`),
  KEY `magazyn` (`magazyn`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `inwentok` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idd` int(11) NOT NULL DEFAULT 0,
  `ind_mat` varchar(10) NOT NULL DEFAULT '',
  `nazwasur` varchar(40) NOT NULL DEFAULT '',
  `magazyn` char(1) NOT NULL DEFAULT '',
  `stani` decimal(12,3) NOT NULL DEFAULT 0.000,
  `stank` decimal(12,3) NOT NULL DEFAULT 0.000,
  `stan` decimal(12,3) NOT NULL DEFAULT 0.000,
  PRIMARY KEY (`id`),
  KEY `idd` (`idd`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `klawisze` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `typ` char(1) NOT NULL DEFAULT '',
  `idt` int(11) NOT NULL DEFAULT 0,
  `ind_typ` varchar(10) NOT NULL DEFAULT '',
  `nazwa` varchar(30) NOT NULL DEFAULT '',
  `nazw_mat` varchar(30) NOT NULL DEFAULT '',
  `bitmapa` varchar(100) NOT NULL DEFAULT '',
  `poziomx` varchar(4) NOT NULL DEFAULT '00',
  `poziomy` varchar(4) NOT NULL DEFAULT '00',
  `poziomz` char(2) NOT NULL DEFAULT '01',
  `poziomgo` char(2) NOT NULL DEFAULT '00',
  `label1c` int(11) NOT NULL DEFAULT 0,
  `label2c` int(11) NOT NULL DEFAULT 0,
  `label1f` int(11) NOT NULL DEFAULT 9,
  `label2f` int(11) NOT NULL DEFAULT 9,
  `tloc` int(11) NOT NULL DEFAULT 0,
  `proc` varchar(10) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `poziomz` (`poziomz`,`typ`),
  KEY `ind_typ` (`ind_typ`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `ksef` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idd` int(11) NOT NULL DEFAULT 0,
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `ksefenumber` varchar(60) NOT NULL DEFAULT '',
  `error` int(11) NOT NULL DEFAULT 0,
  `errors` text,
  `ksefx` mediumtext,
  `ksefrefno` varchar(60) NOT NULL DEFAULT '',
  `refno` varchar(60) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `idd` (`idd`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `obroty` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idd` int(11) NOT NULL DEFAULT 0,
  `idt` int(11) NOT NULL DEFAULT 0,
  `ind_typ` varchar(10) NOT NULL DEFAULT '',
  `usluga` varchar(40) NOT NULL DEFAULT '',
  `ilosc` decimal(12,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(12,2) NOT NULL DEFAULT 0.00,
  `upust` decimal(10,2) NOT NULL DEFAULT 0.00,
  `cena1` decimal(12,4) NOT NULL DEFAULT 0.0000,
  `kaucja` decimal(12,2) NOT NULL DEFAULT 0.00,
  `punkty` int(11) NOT NULL DEFAULT 0,
  `magazyn` char(1) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `idd` (`idd`),
  KEY `ind_typ` (`ind_typ`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `obrpz` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idd` int(11) NOT NULL DEFAULT 0,
  `ids` int(11) NOT NULL DEFAULT 0,
  `ind_typ` varchar(10) NOT NULL DEFAULT '',
  `usluga` varchar(40) NOT NULL DEFAULT '',
  `ilosc` decimal(12,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cena1` decimal(12,4) NOT NULL DEFAULT 0.0000,
  `magazyn` char(1) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `idd` (`idd`),
  KEY `ind_typ` (`ind_typ`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `plan` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `typ` int(11) NOT NULL DEFAULT 0,
  `data` date NOT NULL DEFAULT '1900-01-01',
  `czas` char(5) NOT NULL DEFAULT '',
  `prac` int(11) NOT NULL DEFAULT 0,
  `kod` int(11) NOT NULL DEFAULT 0,
  `termin` date NOT NULL DEFAULT '1900-01-01',
  `spzaplaty` char(1) NOT NULL DEFAULT 'G',
  `datai` date NOT NULL DEFAULT '1900-01-01',
  `czasi` char(5) NOT NULL DEFAULT '',
  `opis` varchar(250) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `planobr` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idd` int(11) NOT NULL DEFAULT 0,
  `ids` int(11) NOT NULL DEFAULT 0,
  `ind_typ` varchar(10) NOT NULL DEFAULT '',
  `usluga` varchar(40) NOT NULL DEFAULT '',
  `ilosc` decimal(12,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cena1` decimal(12,4) NOT NULL DEFAULT 0.0000,
  `magazyn` char(1) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `idd` (`idd`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `poziomy` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `poziom` char(2) NOT NULL DEFAULT '01',
  `tryb` char(1) NOT NULL DEFAULT 'S',
  `rozmiar` int(11) NOT NULL DEFAULT 90,
  `margines` int(11) NOT NULL DEFAULT 150,
  PRIMARY KEY (`id`),
  KEY `poziom` (`poziom`,`tryb`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `raport` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `dokument_id` int(11) NOT NULL DEFAULT 0,
  `kod` int(11) NOT NULL DEFAULT 0,
  `nr` varchar(10) NOT NULL DEFAULT '',
  `data` date NOT NULL DEFAULT '1900-01-01',
  `kwota` decimal(12,2) NOT NULL DEFAULT 0.00,
  `rodzaj` char(1) NOT NULL DEFAULT 'G',
  `cynk` varchar(100) NOT NULL DEFAULT '',
  `nrrap` int(11) NOT NULL DEFAULT 0,
  `nrpoz` int(11) NOT NULL DEFAULT 0,
  `prac` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `dokument_id` (`dokument_id`),
  KEY `nrrap` (`nrrap`,`rodzaj`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `rezstol` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `stolik` varchar(10) NOT NULL DEFAULT '',
  `dataod` datetime NOT NULL DEFAULT '2000-01-01 00:00:00',
  `datado` datetime NOT NULL DEFAULT '2000-01-01 00:00:00',
  `osob` int(11) NOT NULL DEFAULT '1',
  `nazwisko` varchar(60) NOT NULL DEFAULT '',
  `telefon` varchar(30) NOT NULL DEFAULT '',
  `uwagi` varchar(200) NOT NULL DEFAULT '',
  `stan` char(1) NOT NULL DEFAULT 'R',
  `kto` int(11) NOT NULL DEFAULT '0',
  `utworzono` datetime NOT NULL DEFAULT '2000-01-01 00:00:00',
  `zmieniono` datetime NOT NULL DEFAULT '2000-01-01 00:00:00',
  `idz` int(11) NOT NULL DEFAULT '0',
  `filia` char(1) NOT NULL DEFAULT '0',
  PRIMARY KEY (`id`),
  KEY `dataod` (`dataod`),
  KEY `stolik` (`stolik`)
) ENGINE=MyISAM DEFAULT CHARSET=latin1;

CREATE TABLE `rezstollog` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idrez` int(11) NOT NULL DEFAULT '0',
  `data` datetime NOT NULL DEFAULT '2000-01-01 00:00:00',
  `kto` int(11) NOT NULL DEFAULT '0',
  `skad` varchar(40) NOT NULL DEFAULT '',
  `akcja` varchar(20) NOT NULL DEFAULT '',
  `opis` varchar(400) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `idrez` (`idrez`),
  KEY `data` (`data`)
) ENGINE=MyISAM DEFAULT CHARSET=latin1;

CREATE TABLE `slowodb` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `kod` int(11) NOT NULL DEFAULT 0,
  `kto` varchar(40) NOT NULL DEFAULT '',
  `kto1` varchar(40) NOT NULL DEFAULT '',
  `miasto` varchar(30) NOT NULL DEFAULT '',
  `ulica` varchar(30) NOT NULL DEFAULT '',
  `kodpocz` varchar(6) NOT NULL DEFAULT '',
  `panstwo` varchar(15) NOT NULL DEFAULT '',
  `nip` varchar(13) NOT NULL DEFAULT '',
  `telefon` varchar(13) NOT NULL DEFAULT '',
  `fax` varchar(20) NOT NULL DEFAULT '',
  `dowod` varchar(10) NOT NULL DEFAULT '',
  `grupa` varchar(4) NOT NULL DEFAULT '',
  `upust` decimal(10,2) NOT NULL DEFAULT 0.00,
  `autocena` int(11) NOT NULL DEFAULT 0,
  `punkty` int(11) NOT NULL DEFAULT 0,
  `blokada` char(1) NOT NULL DEFAULT 'N',
  `plec` char(1) NOT NULL DEFAULT '',
  `preferencje` varchar(40) NOT NULL DEFAULT '',
  `uwagi` varchar(40) NOT NULL DEFAULT '',
  `karta` varchar(100) NOT NULL DEFAULT '',
  `TypIdWew` int(11) NOT NULL DEFAULT 0,
  `idWew` varchar(30) NOT NULL DEFAULT '',
  `rola` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `kod` (`kod`),
  KEY `kto` (`kto`,`kto1`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `slpotraw` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `ind_typ` varchar(6) NOT NULL DEFAULT '',
  `nazw_mat` varchar(30) NOT NULL DEFAULT '',
  `nazwa` varchar(20) NOT NULL DEFAULT '',
  `grupa` varchar(4) NOT NULL DEFAULT '',
  `vat` char(1) NOT NULL DEFAULT 'A',
  `jm` varchar(3) NOT NULL DEFAULT '',
  `cena` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cena2` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cenahh` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cenad` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cenaza` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cenagas` decimal(12,4) NOT NULL DEFAULT 0.0000,
  `narzut` decimal(10,2) NOT NULL DEFAULT 0.00,
  `magazyn` varchar(25) NOT NULL DEFAULT '',
  `gram` decimal(10,3) NOT NULL DEFAULT 0.000,
  `wydaj` decimal(10,3) NOT NULL DEFAULT 0.000,
  `sww` varchar(14) NOT NULL DEFAULT '',
  `pasek` varchar(13) NOT NULL DEFAULT '',
  `plu` int(11) NOT NULL DEFAULT 0,
  `maxupust` decimal(10,2) NOT NULL DEFAULT 0.00,
  `zestaw` char(1) NOT NULL DEFAULT 'N',
  `nieakt` char(1) NOT NULL DEFAULT 'N',
  `bitmapa` varchar(100) NOT NULL DEFAULT '',
  `punkty` int(11) NOT NULL DEFAULT 0,
  `kaucja` decimal(12,2) NOT NULL DEFAULT 0.00,
  `opak` int(11) NOT NULL DEFAULT 0,
  `stani` decimal(12,3) NOT NULL DEFAULT 0.000,
  `datawazod` date NOT NULL DEFAULT '1900-01-01',
  `datawaz` date NOT NULL DEFAULT '1900-01-01',
  `zaz` char(1) NOT NULL DEFAULT 'N',
  PRIMARY KEY (`id`),
  KEY `ind_typ` (`ind_typ`),
  KEY `nazw_mat` (`nazw_mat`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `slsurow` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `ind_mat` varchar(6) NOT NULL DEFAULT '',
  `nazwasur` varchar(20) NOT NULL DEFAULT '',
  `grupa` varchar(4) NOT NULL DEFAULT '',
  `jm` varchar(3) NOT NULL DEFAULT '',
  `vat` char(1) NOT NULL DEFAULT 'A',
  `cenazak` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cenagas` decimal(12,4) NOT NULL DEFAULT 0.0000,
  `minstan` decimal(12,3) NOT NULL DEFAULT 0.000,
  `maxstan` decimal(12,3) NOT NULL DEFAULT 0.000,
  `gram` decimal(10,3) NOT NULL DEFAULT 0.000,
  `substytut` varchar(6) NOT NULL DEFAULT '',
  `sww` varchar(15) NOT NULL DEFAULT '',
  `pasek` varchar(13) NOT NULL DEFAULT '',
  `stani` decimal(12,3) NOT NULL DEFAULT 0.000,
  PRIMARY KEY (`id`),
  KEY `ind_mat` (`ind_mat`),
  KEY `nazwasur` (`nazwasur`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `slzestaw` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `ind_typ` varchar(6) NOT NULL DEFAULT '',
  `ind_typ1` varchar(6) NOT NULL DEFAULT '',
  `ilosc` decimal(12,3) NOT NULL DEFAULT 0.000,
  PRIMARY KEY (`id`),
  KEY `ind_typ` (`ind_typ`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `startmag` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `pomeg` int(11) NOT NULL DEFAULT 0,
  `tresc` varchar(30) NOT NULL DEFAULT '',
  `nrtpor` varchar(3) NOT NULL DEFAULT '',
  `jaka` varchar(52) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `pomeg` (`pomeg`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `stkasy` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `nkp` int(11) NOT NULL DEFAULT 0,
  `nkw` int(11) NOT NULL DEFAULT 0,
  `nrrap` int(11) NOT NULL DEFAULT 1,
  `stkasy` decimal(12,2) NOT NULL DEFAULT 0.00,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `syslog` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idx` int(11) NOT NULL DEFAULT 0,
  `kto` int(11) NOT NULL DEFAULT 0,
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `co` int(11) NOT NULL DEFAULT 0,
  `objaw` varchar(100) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `data` (`data`),
  KEY `co` (`co`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zamarch` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `poz` int(11) NOT NULL DEFAULT 0,
  `numer` varchar(20) NOT NULL DEFAULT '',
  `stolik` varchar(10) NOT NULL DEFAULT '',
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `datareal` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `datao` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `kelner` int(11) NOT NULL DEFAULT 0,
  `grupakel` char(1) NOT NULL DEFAULT '',
  `kto` int(11) NOT NULL DEFAULT 1,
  `rodzaj` char(1) NOT NULL DEFAULT 'N',
  `opis` varchar(250) NOT NULL DEFAULT '',
  `rola` char(1) NOT NULL DEFAULT 'S',
  `osob` int(11) NOT NULL DEFAULT 0,
  `filia` char(1) NOT NULL DEFAULT '0',
  `formapl` char(1) NOT NULL DEFAULT '',
  `zrealizowane` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `data` (`data`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zamarch1` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idz` int(11) NOT NULL DEFAULT 0,
  `poz` int(11) NOT NULL DEFAULT 0,
  `ind_typ` varchar(10) NOT NULL DEFAULT '',
  `idt` int(11) NOT NULL DEFAULT 0,
  `usluga` varchar(40) NOT NULL DEFAULT '',
  `ilosc` decimal(12,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(12,2) NOT NULL DEFAULT 0.00,
  `wartosc` decimal(12,2) NOT NULL DEFAULT 0.00,
  `upust` decimal(10,2) NOT NULL DEFAULT 0.00,
  `magazyn` char(1) NOT NULL DEFAULT '',
  `godz` char(8) NOT NULL DEFAULT '',
  `doskas` char(1) NOT NULL DEFAULT 'N',
  `opsi` varchar(100) NOT NULL DEFAULT '',
  `wydruk` char(1) NOT NULL DEFAULT '0',
  `zmiana` char(1) NOT NULL DEFAULT 'N',
  `zaznacz` char(1) NOT NULL DEFAULT 'N',
  `kolwyd` int(11) NOT NULL DEFAULT 0,
  `czeka` char(1) NOT NULL DEFAULT '4',
  `stan` char(1) NOT NULL DEFAULT '',
  `datagotowe` datetime DEFAULT NULL,
  PRIMARY KEY (`id`),
  KEY `idz` (`idz`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zamdokupz` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `sdow` varchar(30) NOT NULL DEFAULT '',
  `typ` int(11) NOT NULL DEFAULT 0,
  `data` date NOT NULL DEFAULT '1900-01-01',
  `czas` char(5) NOT NULL DEFAULT '',
  `prac` int(11) NOT NULL DEFAULT 0,
  `kod` int(11) NOT NULL DEFAULT 0,
  `termin` date NOT NULL DEFAULT '1900-01-01',
  `spzaplaty` char(1) NOT NULL DEFAULT 'G',
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zamobrpz` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idd` int(11) NOT NULL DEFAULT 0,
  `ids` int(11) NOT NULL DEFAULT 0,
  `ind_typ` varchar(10) NOT NULL DEFAULT '',
  `usluga` varchar(40) NOT NULL DEFAULT '',
  `ilosc` decimal(12,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(12,2) NOT NULL DEFAULT 0.00,
  `cena1` decimal(12,4) NOT NULL DEFAULT 0.0000,
  `magazyn` char(1) NOT NULL DEFAULT '',
  PRIMARY KEY (`id`),
  KEY `idd` (`idd`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zamowie` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `poz` int(11) NOT NULL DEFAULT 0,
  `numer` varchar(20) NOT NULL DEFAULT '',
  `stolik` varchar(10) NOT NULL DEFAULT '',
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `datareal` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `datao` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `kelner` int(11) NOT NULL DEFAULT 0,
  `grupakel` char(1) NOT NULL DEFAULT '',
  `kto` int(11) NOT NULL DEFAULT 1,
  `rodzaj` char(1) NOT NULL DEFAULT 'N',
  `opis` varchar(250) NOT NULL DEFAULT '',
  `rola` char(1) NOT NULL DEFAULT 'S',
  `osob` int(11) NOT NULL DEFAULT 0,
  `filia` char(1) NOT NULL DEFAULT '0',
  `formapl` char(1) NOT NULL DEFAULT '',
  `zrealizowane` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `stolik` (`stolik`),
  KEY `kelner` (`kelner`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zamowie1` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `idz` int(11) NOT NULL DEFAULT 0,
  `poz` int(11) NOT NULL DEFAULT 0,
  `ind_typ` varchar(10) NOT NULL DEFAULT '',
  `idt` int(11) NOT NULL DEFAULT 0,
  `usluga` varchar(40) NOT NULL DEFAULT '',
  `ilosc` decimal(12,3) NOT NULL DEFAULT 0.000,
  `cena` decimal(12,2) NOT NULL DEFAULT 0.00,
  `wartosc` decimal(12,2) NOT NULL DEFAULT 0.00,
  `upust` decimal(10,2) NOT NULL DEFAULT 0.00,
  `magazyn` char(1) NOT NULL DEFAULT '',
  `godz` char(8) NOT NULL DEFAULT '',
  `doskas` char(1) NOT NULL DEFAULT 'N',
  `opsi` varchar(100) NOT NULL DEFAULT '',
  `wydruk` char(1) NOT NULL DEFAULT '0',
  `zmiana` char(1) NOT NULL DEFAULT 'N',
  `zaznacz` char(1) NOT NULL DEFAULT 'N',
  `kolwyd` int(11) NOT NULL DEFAULT 0,
  `czeka` char(1) NOT NULL DEFAULT '4',
  `stan` char(1) NOT NULL DEFAULT '',
  `datagotowe` datetime DEFAULT NULL,
  PRIMARY KEY (`id`),
  KEY `idz` (`idz`),
  KEY `ind_typ` (`ind_typ`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zamst` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zamstn` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zesurow` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `ind_typ` varchar(6) NOT NULL DEFAULT '',
  `ind_mat` varchar(6) NOT NULL DEFAULT '',
  `nazw_mat` varchar(30) NOT NULL DEFAULT '',
  `zuzycie` decimal(12,4) NOT NULL DEFAULT 0.0000,
  `receptura` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `ind_typ` (`ind_typ`),
  KEY `ind_mat` (`ind_mat`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE `zmianygrup` (
  `id` int(11) NOT NULL AUTO_INCREMENT,
  `id_grupy` int(11) NOT NULL DEFAULT 0,
  `data` datetime NOT NULL DEFAULT '1900-01-01 00:00:00',
  `idd` int(11) NOT NULL DEFAULT 0,
  `idz` int(11) NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  KEY `id_grupy` (`id_grupy`)
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

-- ------------------------------------------------------------------ dane startowe

-- Administrator: prawa 9, has³o 1234 jawnie (bez numeru seryjnego, pomeg 999, has³a nie s¹ kodowane).
-- perm_prac: pozycje 1..50 (0 – bez blokady bonów, 36 = 2 – zamykanie dla wszystkich),
-- ekrany stolików i potraw 1..99 dostêpne, s³owniki bez ograniczeñ (puste).
INSERT INTO `alsah` (`id`, `nazwisko`, `imie`, `haslo`, `prawa`, `grupa`, `startpotraw`, `czasomierz`, `filia1`,
  `perm_prac`, `perm_stoliki`, `perm_potrawy`, `perm_slgos`, `perm_slpot`, `perm_slsur`) VALUES
(1, 'Administrator programu', '', '1234', '9', 0, 0, 0, '0',
 '01101111111111101111010110011111111211001000000000',
 REPEAT('1', 99), REPEAT('1', 99), '', '', '');

-- Goœæ domyœlny (kod 1): zamówienia, paragony i zakupy bez wybranego kontrahenta.
INSERT INTO `slowodb` (`id`, `kod`, `kto`) VALUES (1, 1, 'Detalista');

-- Rodzaje dokumentów filii 0. Id 1 (FP) i 2 (PA) to rodzaje zastêpcze, gdy symbolu brak;
-- id 9 to inwentaryzacja (InwentaryzacjaRepo.TypDokumentu).
-- zakup: '0' sprzeda¿, '1' zakup, '2' faktura zbiorcza (dok³adnie jedna na filiê).
INSERT INTO `dokseth` (`id`, `symbol`, `nazwa`, `numer`, `fiskal`, `koryg`, `zakup`, `wzor`, `prior`, `filia`, `ksef`,
  `drukarka1`, `wyd1`) VALUES
(1, 'FP', 'Faktura VAT', 0, '0', '0', '0', 'FP#N/#M/#R', 2, '0', 1, 1, 1),
(2, 'PA', 'Paragon', 0, '1', '0', '0', '', 1, '0', 0, 0, 0),
(3, 'RW', 'Rachunek wewnêtrzny', 0, '0', '0', '0', '', 3, '0', 0, 0, 0),
(4, 'FZ', 'Faktura zaliczkowa', 0, '0', '0', '0', 'FZ#N/#M/#R', 4, '0', 1, 1, 1),
(5, 'FK', 'Korekta faktury zaliczkowej', 0, '0', '1', '0', 'FK#N/#M/#R', 5, '0', 1, 1, 1),
(6, 'FS', 'Faktura zbiorcza', 0, '0', '0', '2', 'FS#N/#M/#R', 0, '0', 1, 1, 1),
(7, 'PZ', 'Przyjêcie zewnêtrzne', 0, '0', '0', '1', '', 0, '0', 0, 0, 0),
(9, 'INW', 'Inwentaryzacja', 0, '0', '0', '1', '', 0, '0', 0, 0, 0);

-- Kasa: liczniki KP/KW i bie¿¹cy numer raportu kasowego.
INSERT INTO `stkasy` (`id`, `nkp`, `nkw`, `nrrap`, `stkasy`) VALUES (1, 0, 0, 1, 0.00);

-- Parametry (startmag, pomeg):
--   24000-24019 magazyny „symbol - nazwa”, jaka = licznik bonów magazynu,
--   25001-25049 formy p³atnoœci, 26000-26499 drukarki bonów (stanowisko 1, drukarka 1: EKRAN – podgl¹d),
--   18001-18038 nazwy grup, 111111 stawki VAT A-F (po 5 znaków), 111112 stawka dokumentu -> litera drukarki
--   (pary dla A B C D E F 0 Z), 500000+N parametry stanowiska N (poz. 14 liczba osób, 17 reszta, 18 bez KP).
INSERT INTO `startmag` (`pomeg`, `tresc`, `nrtpor`, `jaka`) VALUES
(24000, 'K - Kuchnia', '', '0'),
(24001, 'B - Bar', '', '0'),
(25001, 'G - Gotówka', '', ''),
(25002, 'P - Przelew', '', ''),
(25003, 'C - Czek', '', ''),
(25004, 'K - Karta', '', ''),
(25005, 'A - Pyszne', '', ''),
(26001, 'EKRAN', '', ''),
(26101, 'KB', '', ''),
(26201, '0', '', ''),
(26301, '0', '', ''),
(26401, '', '', ''),
(18001, 'Zupy', '', ''),
(18002, 'Dania g³ówne', '', ''),
(18003, 'Napoje', '', ''),
(111111, '23.0008.0005.0000.0000.0000.00', '', ''),
(111112, 'AABBCCDDE F 0DZE', '', ''),
(500001, '111100000000000000', '', '');

-- Karta: kilka potraw na ekran potraw 01.
INSERT INTO `slpotraw` (`id`, `ind_typ`, `nazw_mat`, `nazwa`, `grupa`, `vat`, `jm`, `cena`, `cena2`, `magazyn`, `gram`, `wydaj`,
  `maxupust`, `zestaw`, `nieakt`, `zaz`) VALUES
(1, '000001', 'Zupa pomidorowa', 'Pomidorowa', '1', 'B', 'szt', 12.00, 12.00, 'K', 1.000, 1.000, 100.00, 'N', 'N', 'N'),
(2, '000002', 'Kotlet schabowy', 'Schabowy', '2', 'B', 'szt', 32.00, 32.00, 'K', 1.000, 1.000, 100.00, 'N', 'N', 'N'),
(3, '000003', 'Kawa', 'Kawa', '3', 'B', 'szt', 9.00, 9.00, 'B', 1.000, 1.000, 100.00, 'N', 'N', 'N'),
(4, '000004', 'Piwo 0,5 l', 'Piwo', '3', 'A', 'szt', 12.00, 12.00, 'B', 1.000, 1.000, 100.00, 'N', 'N', 'N');

-- Serwis (klawisz 1048 dopisuje pozycjê o indeksie „Serwis” – rachunek przyjmuje tylko pozycje ze s³ownika).
INSERT INTO `slpotraw` (`id`, `ind_typ`, `nazw_mat`, `nazwa`, `vat`, `jm`, `magazyn`, `maxupust`) VALUES
(6, 'Serwis', 'Serwis', 'Serwis', 'B', 'szt', 'K', 0.00);

-- Ekran stolików 01 (klawisze S, numer stolika w ind_typ) i ekran potraw 01 (klawisze P).
INSERT INTO `klawisze` (`typ`, `idt`, `ind_typ`, `nazwa`, `nazw_mat`, `poziomx`, `poziomy`, `poziomz`, `poziomgo`,
  `label1c`, `label2c`, `label1f`, `label2f`, `tloc`) VALUES
('S', 0, '1', 'Stó³ 1', 'Stó³ 1', '00', '01', '01', '00', 65000, 65000, 9, 9, 16711680),
('S', 0, '2', 'Stó³ 2', 'Stó³ 2', '01', '01', '01', '00', 65000, 65000, 9, 9, 16711680),
('S', 0, '3', 'Stó³ 3', 'Stó³ 3', '02', '01', '01', '00', 65000, 65000, 9, 9, 16711680),
('S', 0, '4', 'Stó³ 4', 'Stó³ 4', '00', '02', '01', '00', 65000, 65000, 9, 9, 16711680),
('P', 1, '000001', 'Zupa pomidorowa', 'Zupa pomidorowa', '00', '01', '01', '00', 65000, 65000, 9, 9, 32768),
('P', 2, '000002', 'Kotlet schabowy', 'Kotlet schabowy', '01', '01', '01', '00', 65000, 65000, 9, 9, 32768),
('P', 3, '000003', 'Kawa', 'Kawa', '02', '01', '01', '00', 65000, 65000, 9, 9, 32768),
('P', 4, '000004', 'Piwo 0,5 l', 'Piwo 0,5 l', '03', '01', '01', '00', 65000, 65000, 9, 9, 32768);

-- Klawisze funkcyjne ekranu potraw 01 (typ K, numer procedury w proc): iloœæ, kasuj pozycjê, kasuj zamówienie, rachunek.
INSERT INTO `klawisze` (`typ`, `idt`, `ind_typ`, `nazwa`, `nazw_mat`, `poziomx`, `poziomy`, `poziomz`, `poziomgo`,
  `label1c`, `label2c`, `label1f`, `label2f`, `tloc`, `proc`) VALUES
('K', 0, '', 'Iloœæ', 'Iloœæ', '00', '03', '01', '00', 65000, 65000, 9, 9, 8421504, '1009'),
('K', 0, '', 'Kasuj pozycjê', 'Kasuj pozycjê', '01', '03', '01', '00', 65000, 65000, 9, 9, 8421504, '1018'),
('K', 0, '', 'Kasuj zamówienie', 'Kasuj zamówienie', '02', '03', '01', '00', 65000, 65000, 9, 9, 8421504, '1019'),
('K', 0, '', 'Rachunek', 'Rachunek', '03', '03', '01', '00', 65000, 65000, 9, 9, 8421504, '1015');

INSERT INTO `poziomy` (`poziom`, `tryb`, `rozmiar`, `margines`) VALUES ('01', 'S', 90, 150), ('01', 'P', 90, 150);
