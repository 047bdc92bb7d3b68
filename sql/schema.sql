-- Tables of database filesearch, with the columns that src/DAL.cs reads and writes.
create table hosts (
    host text not null,
    prot text not null,
    errors integer not null default 0,
    busy boolean not null default false,
    online boolean not null default false,
    recursive boolean not null default true,
    primary key (host, prot)
);

create table filebase (
    prot text not null,
    host text not null,
    path text not null,
    name text not null,
    lower_name text not null,
    ext text not null,
    size bigint not null,
    date timestamp,
    scanned boolean not null default false
);
